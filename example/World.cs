/*
 * Builds a small game world once: inactive templates for items, weapons, a workbench, three
 * creatures and the player, registered with ObjectDB and ZNetScene. It then adds both plugins to
 * one loader object and raises the vanilla-prefabs event, so the base plugin can register its
 * saddle item and its saddles. The later calls spawn active copies of the templates, give the
 * player a saddle item to use on a creature, and start riding. Frame advances the world one step
 * with the player's input applied first. Start returns early once BasePlugin is set, so repeated
 * calls keep the first world.
 */
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Example
{
    /// <summary>The host's part: the game's prefabs and registries, the loader adding the plugins,
    /// spawning and the game's input for one frame.</summary>
    public static class World
    {
        /// <summary>
        /// Program finds the saddle recipe and Saddle finds the item prefab by this name, so it has
        /// to be the name under which the plugin registers its item.
        /// </summary>
        public const string SaddleItemName = "Q8_TameSaddle";
        /// <summary>
        /// Both are set in Start. A non-null BasePlugin is what marks the world as already built.
        /// </summary>
        public static BaseUnityPlugin BasePlugin, ControlsPlugin;
        public static GameCamera Camera;
        /// <summary>
        /// The parent of every template. It is kept inactive, so components on the templates never
        /// wake, while copies instantiated from them come out active.
        /// </summary>
        private static Transform prefabs;

        /// <summary>Builds the world once, adds the plugins and starts the game.</summary>
        public static void Start(string configFolder)
        {
            if (BasePlugin != null)
            {
                return;
            }
            // Set before the plugins are added, since they bind their settings as soon as they are
            // created.
            Paths.ConfigPath = configFolder;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            GameObject holder = new GameObject("prefabs");
            // Deactivated before any component is added below, so no template component runs
            // Awake.
            holder.SetActive(false);
            prefabs = holder.transform;

            GameObject lox = Item("SaddleLox");
            GameObject loxModel = Prefab("model", lox.transform);
            loxModel.AddComponent<MeshFilter>();
            Texture2D leather = new Texture2D(4, 4);
            // Sixteen copies of one colour fill all 4 x 4 pixels, and Apply commits them to the
            // texture.
            leather.SetPixels32(Enumerable.Repeat(new Color32(120, 80, 50, 255), 16).ToArray());
            leather.Apply();
            loxModel.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "saddle_lox", mainTexture = leather };
            GameObject scraps = Item("LeatherScraps");
            // The arguments are the primary and secondary attack animations, the AI attack
            // interval in seconds and the slash damage. Wolf_Pounce is the only one given a
            // secondary animation.
            GameObject bite = Weapon("Wolf_Bite", "bite", "", 1.5f, 20f);
            GameObject pounce = Weapon("Wolf_Pounce", "pounce", "lunge", 3f, 30f);
            GameObject tusk = Weapon("Boar_Tusk", "charge", "", 2f, 15f);
            GameObject club = Weapon("Club", "swing", "", 2f, 12f);
            GameObject fists = Weapon("PlayerUnarmed", "punch", "", 1f, 2f);
            GameObject workbench = Prefab("piece_workbench", prefabs);
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

            // The creature arguments are back height, walk, jog and run speed, then the default
            // weapons; the deer gets none.
            GameObject wolf = Creature("Wolf", 0.75f, 1.6f, 4.5f, 8f, bite, pounce);
            // CG takes the start offset, Visual, WolfSmooth and Pelvis sit at zero, and Spine,
            // Spine1, Spine2 and Neck each add 0.16 along z. With no rotations yet, the neck ends
            // at (0, 0.62, 0.29) in creature space.
            Transform neck = Bones(wolf.transform, "Visual/WolfSmooth/CG/Pelvis/Spine/Spine1/Spine2/Neck",
                new Vector3(0f, 0.62f, -0.35f), new Vector3(0f, 0f, 0.16f));
            neck.localRotation = Quaternion.Inverse(new Quaternion(-0.69684f, 0.12003f, 0.69684f, 0.12004f).normalized);
            // Placed in world space, so Head sits 0.1 above and 0.22 ahead of the neck whatever
            // the neck's rotation; its local position absorbs that rotation.
            Bone(neck, "Head").position = neck.position + new Vector3(0f, 0.1f, 0.22f);
            GameObject boar = Creature("Boar", 0.7f, 1.4f, 4f, 7f, tusk);
            // Three steps follow CG here, so Spine2 ends at (0, 0.61, 0.21): 0.55 plus 3 x 0.02
            // up, and -0.3 plus 3 x 0.17 along z.
            Transform spine2 = Bones(boar.transform, "Visual/CG/Pelvis/Spine/Spine1/Spine2",
                new Vector3(0f, 0.55f, -0.3f), new Vector3(0f, 0.02f, 0.17f));
            spine2.localRotation = Quaternion.Inverse(new Quaternion(-0.707f, 0.01252f, 0.707f, 0.01236f).normalized);
            GameObject deer = Creature("Deer", 1.05f, 2f, 6f, 10f);

            GameObject player = Prefab("Player", prefabs);
            player.AddComponent<ZNetView>();
            Player human = player.AddComponent<Player>();
            // The club is the player's starting item. Fists supply the weapon that
            // GetCurrentWeapon falls back to when the hand is empty.
            human.m_defaultItems = new GameObject[] { club };
            human.m_unarmedWeapon = fists.GetComponent<ItemDrop>();
            // The eye is 1.6 m up. The camera takes its look rotation and position from it.
            human.m_eye = Bone(player.transform, "EyePos");
            human.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            VisEquipment hands = player.AddComponent<VisEquipment>();
            hands.m_leftHand = Bone(player.transform, "LeftHand");
            // The hands sit 0.12 m to either side, 0.55 m up and 0.35 m ahead; Program prints the
            // right one next to the saddle grip.
            hands.m_leftHand.localPosition = new Vector3(-0.12f, 0.55f, 0.35f);
            hands.m_rightHand = Bone(player.transform, "RightHand");
            hands.m_rightHand.localPosition = new Vector3(0.12f, 0.55f, 0.35f);

            GameObject main = new GameObject("_GameMain");
            ObjectDB db = main.AddComponent<ObjectDB>();
            // Only item templates go into ObjectDB, while ZNetScene gets every template, items
            // included, since Find looks prefabs up there.
            db.m_items.AddRange(new GameObject[] { lox, scraps, bite, pounce, tusk, club, fists });
            ZNetScene scene = main.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(db.m_items);
            scene.m_prefabs.AddRange(new GameObject[] { workbench, wolf, boar, deer, player });

            // The loader adds the plugins in dependency order; the game then reports its prefabs.
            GameObject loader = new GameObject("BepInEx_Manager");
            // AddComponent on an active object runs Awake at once, so the plugin's settings and
            // prefab-event handlers exist before the event below.
            BasePlugin = loader.AddComponent<RideableTames.RideableTamesPlugin>();
            ControlsPlugin = loader.AddComponent<Zenberen.RideableTames.Controls.Plugin>();
            // The event is raised only after both plugins are added, so both have had a chance to
            // subscribe.
            PrefabManager.RaiseVanillaPrefabsAvailable();

            GameObject eye = new GameObject("Main Camera");
            eye.AddComponent<UnityEngine.Camera>();
            // Its Awake sets GameCamera.instance. The camera is made after the plugins, so it is
            // not part of the prefabs the plugins see.
            Camera = eye.AddComponent<GameCamera>();
        }

        public static GameObject Find(string name) => ZNetScene.instance.GetPrefab(name);

        public static Player SpawnPlayer(Vector3 position)
        {
            // A copy of an inactive template is active and has no parent, so its Awake runs here
            // and the player joins the list of all players.
            Player player = Object.Instantiate(Find("Player")).GetComponent<Player>();
            player.transform.position = position;
            // The stub camera follows only the local player, and saddle controls read the local
            // player's skill.
            player.SetLocalPlayer();
            return player;
        }

        public static Humanoid SpawnTamed(string kind, Vector3 position)
        {
            GameObject creature = Object.Instantiate(Find(kind));
            creature.transform.position = position;
            // Tame relies on the Character that Tameable cached in its Awake, which ran during
            // Instantiate.
            creature.GetComponent<Tameable>().Tame();
            return creature.GetComponent<Humanoid>();
        }

        /// <summary>Crafts a saddle into the player's inventory and uses it on the creature.</summary>
        public static bool Saddle(Player player, Character creature)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(SaddleItemName);
            // A clone with its drop prefab set is added to the inventory first, because a
            // successful UseItem removes the item from the user's inventory.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            player.GetInventory().AddItem(item);
            return creature.GetComponent<Tameable>().UseItem(player, item);
        }

        public static bool Ride(Player player, Character creature) =>
            creature.GetComponent<Tameable>().m_saddle.Interact(player, false, false);

        /// <summary>One frame: the game's input, then the engine's frame.</summary>
        public static void Frame(Player player, Vector3 move, bool attack = false, bool jump = false, bool crouch = false, bool run = false)
        {
            // Attack is passed as both press and hold, and secondary attack, block, auto-run and
            // dodge are never pressed. The input is set before the step, so that frame's updates
            // see it.
            player.SetControls(move, attack, attack, false, false, false, false, jump, crouch, run, false, false);
            FrameDriver.Step();
        }

        private static GameObject Prefab(string name, Transform parent)
        {
            GameObject prefab = new GameObject(name);
            // Passing false keeps the local transform, so a new object starts at its parent's
            // origin.
            prefab.transform.SetParent(parent, false);
            return prefab;
        }

        private static Transform Bone(Transform parent, string name) => Prefab(name, parent).transform;

        /// <summary>A chain of bones, the first placed at start and each next one at step from the last.</summary>
        private static Transform Bones(Transform root, string path, Vector3 start, Vector3 step)
        {
            Transform bone = root;
            foreach (string name in path.Split('/'))
            {
                // Reuses a bone that already exists, such as Visual made by Creature, and creates
                // the missing ones.
                bone = bone.Find(name) ?? Bone(bone, name);
                // An existing bone is repositioned as well, so a reused Visual is reset to zero.
                bone.localPosition = name == "CG" ? start : name == "Pelvis" || name == "Visual" || name == "WolfSmooth" ? Vector3.zero : step;
            }
            return bone;
        }

        private static GameObject Item(string name)
        {
            GameObject prefab = Prefab(name, prefabs);
            // The display name is $item_ plus the lower-cased prefab name, so PlayerUnarmed gives
            // $item_playerunarmed, the name Program checks for an empty hand.
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            return prefab;
        }

        private static GameObject Weapon(string name, string attack, string secondary, float interval, float slash)
        {
            GameObject prefab = Item(name);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_attack.m_attackAnimation = attack;
            shared.m_secondaryAttack.m_attackAnimation = secondary;
            shared.m_aiAttackInterval = interval;
            shared.m_damages.m_slash = slash;
            return prefab;
        }

        /// <summary>A creature whose back is at the given height, with its body, collider and LODs.</summary>
        private static GameObject Creature(string name, float back, float walk, float jog, float run, params GameObject[] weapons)
        {
            GameObject creature = Prefab(name, prefabs);
            creature.AddComponent<ZNetView>();
            Humanoid body = creature.AddComponent<Humanoid>();
            body.m_defaultItems = weapons;
            body.m_walkSpeed = walk;
            body.m_speed = jog;
            body.m_runSpeed = run;
            creature.AddComponent<Rigidbody>();
            CapsuleCollider capsule = creature.AddComponent<CapsuleCollider>();
            // Sized from the back height: for the wolf's 0.75 the centre is 0.65 up, the radius
            // 0.3375 and the height 1.05.
            capsule.center = new Vector3(0f, back - 0.1f, 0f);
            capsule.radius = back * 0.45f;
            capsule.height = back * 1.4f;
            creature.AddComponent<Tameable>();
            creature.AddComponent<MonsterAI>();
            GameObject visual = Prefab("Visual", creature.transform);
            Renderer mesh = Prefab("Body", visual.transform).AddComponent<MeshRenderer>();
            // Both LOD levels share the single body renderer, so any further renderer in the first
            // level was added by other code.
            creature.AddComponent<LODGroup>().SetLODs(new LOD[] { new LOD(0.5f, new Renderer[] { mesh }), new LOD(0.1f, new Renderer[] { mesh }) });
            return creature;
        }
    }
}
