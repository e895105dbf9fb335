/*
 * A console walkthrough that builds the example world and checks the registered saddle item and
 * its recipe. It then spawns a player and a tamed creature of the kind named on the command line
 * and steps them frame by frame through saddling, riding, gaits, a jump, an attack, camera zoom
 * and getting off, printing what each step produced. Everything is looked up through World, which
 * must be started before any other call. Every simulated frame goes through World.Frame, so the
 * player's input is set before the engine steps. The recipe check changes the shared ingredients
 * setting and then restores it, so the saved setting ends as it began.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Example
{
    /// <summary>Starts the world, saddles and rides a tamed creature and prints what each step did.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Upper-cases the first letter and lower-cases the rest, so bOAR becomes Boar. With no
            // argument the wolf is used.
            string kind = args.Length > 0 ? char.ToUpperInvariant(args[0][0]) + args[0].Substring(1).ToLowerInvariant() : "Wolf";
            if (kind != "Wolf" && kind != "Boar" && kind != "Deer")
            {
                Console.WriteLine("usage: dotnet run --project example [wolf|boar|deer]");
                // Exit code 2 marks an unknown kind; a full run returns 0.
                return 2;
            }
            World.Start(Path.Combine(Directory.GetCurrentDirectory(), "config"));
            // Picks the saddle recipe out of all registered recipes by the name of its item
            // prefab.
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == World.SaddleItemName);
            Console.WriteLine("== saddle item and recipe");
            Console.WriteLine("item " + recipe.m_item.m_itemData.m_shared.m_name + ", icon " + recipe.m_item.m_itemData.m_shared.m_icons[0].name +
                ", mesh " + recipe.m_item.GetComponentInChildren<MeshFilter>(true).sharedMesh.name);
            PrintRecipe(recipe);
            // Binding a section and key the plugin already bound returns that plugin's entry, so
            // the empty default and description given here are not used.
            ConfigEntry<string> ingredients = World.BasePlugin.Config.Bind("Recipe", "Recipe", "", "");
            string saved = ingredients.Value;
            // Setting the value raises SettingChanged, which rebuilds the recipe. The second
            // ingredient names an item that is not among the registered prefabs, and the printout
            // shows what the rebuilt recipe keeps.
            ingredients.Value = "LeatherScraps:3,Nothing:1";
            Console.Write("setting Recipe = " + ingredients.Value + ": ");
            PrintRecipe(recipe);
            // Restoring the saved text rebuilds the recipe once more. Because SaveOnConfigSet is
            // on by default, it also writes the file back.
            ingredients.Value = saved;

            Player player = World.SpawnPlayer(new Vector3(-1f, 0f, 0f));
            Humanoid creature = World.SpawnTamed(kind, Vector3.zero);
            // The saddle is read before saddling. The stub's Tameable.UseItem succeeds only when
            // m_saddle is already set, and then it only activates the saddle's object.
            Sadle saddle = creature.GetComponent<Tameable>().m_saddle;
            Console.WriteLine("== saddling a tamed " + kind);
            // World builds the first LOD level with one body renderer, so a count above one shows
            // that renderers were added to it when the saddle went on.
            Console.WriteLine("saddled: " + World.Saddle(player, creature) + ", marker: " + (saddle.GetComponent("MountMarker") != null) +
                ", mesh: " + saddle.transform.Find("model").GetComponent<MeshFilter>().sharedMesh.name +
                ", in LODs: " + creature.GetComponent<LODGroup>().GetLODs()[0].renderers.Length + " renderers");
            Transform grip = saddle.transform.Find("zenberen_packbeasts_handle/parts/bar");
            Material material = saddle.transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial;
            Console.WriteLine("material: " + material.name + ", texture " + material.mainTexture.name + ", cloth pixel " +
                ((Texture2D)material.mainTexture).GetPixel(60, 60));
            // Lets a few frames pass before the handle's resting position is read.
            FrameDriver.Run(3);
            Console.WriteLine("handle resting at " + Local(creature, grip.position) + (kind == "Wolf" ? ", collar built: " +
                (saddle.transform.Find("zenberen_packbeasts_handle/parts/zenberen_wolf_neck_collar") != null) : ""));

            Console.WriteLine("== riding");
            // If riding hid the rider's weapon, GetCurrentWeapon falls back to the unarmed weapon,
            // which World names $item_playerunarmed.
            Console.WriteLine("mounted: " + World.Ride(player, creature) + ", riding: " + player.IsRiding() +
                ", rider's weapon put away: " + (player.GetCurrentWeapon().m_shared.m_name == "$item_playerunarmed"));
            // A still frame lets the attached player move onto the saddle's attach point before
            // the positions are printed.
            World.Frame(player, Vector3.zero);
            Console.WriteLine("seat at " + Local(creature, saddle.m_attachPoint.position) + ", rider at " + Local(creature, player.transform.position) +
                ", grip at " + Local(creature, grip.position) + " (hands at " + Local(creature, player.GetComponent<VisEquipment>().m_rightHand.position) + ")");
            Console.WriteLine("slide angle while ridden: " + creature.GetSlideAngle());
            // Each gait is driven by a different input source (a held Forward button, then a half
            // and a full stick push), with the matching move vector passed to SetControls as well.
            ZInput.Buttons.Add("Forward");
            Gait("keys forward", player, creature, new Vector3(0f, 0f, 1f), false);
            ZInput.Buttons.Clear();
            ZInput.LeftStick = new Vector2(0f, 0.5f);
            Gait("stick half push", player, creature, new Vector3(0f, 0f, 0.5f), false);
            ZInput.LeftStick = new Vector2(0f, 1f);
            Gait("stick full push", player, creature, new Vector3(0f, 0f, 1f), false);
            Gait("run", player, creature, new Vector3(0f, 0f, 1f), true);
            ZInput.LeftStick = Vector2.zero;
            // Sixty still frames let the mount stop and regain stamina before the jump is
            // measured.
            for (int i = 0; i < 60; i++)
            {
                World.Frame(player, Vector3.zero);
            }

            // Stamina is sampled around the single jump frame, so spent is the jump's cost less
            // whatever regenerated during that frame.
            float stamina = saddle.GetStamina();
            World.Frame(player, Vector3.zero, jump: true);
            float spent = stamina - saddle.GetStamina(), top = 0f;
            // Tracks the creature's highest point over the 60 frames after the jump.
            for (int i = 0; i < 60; i++)
            {
                top = Mathf.Max(top, creature.transform.position.y);
                World.Frame(player, Vector3.zero);
            }
            Console.WriteLine("jump: highest " + top.ToString("0.00") + " m, stamina spent " + spent.ToString("0.00") + ", still riding: " + player.IsRiding());

            stamina = saddle.GetStamina();
            World.Frame(player, Vector3.zero, attack: true);
            // GetCurrentAttack gives null when no attack is in progress, and that is printed as
            // none.
            Attack attack = creature.GetCurrentAttack();
            Console.WriteLine("attack: " + (attack != null ? attack.m_attackAnimation + ", stamina spent " + (stamina - saddle.GetStamina()).ToString("0.00") : "none (no weapon)") +
                ", rider's own attack: " + (player.InAttack() ? "swung" : "cleared"));

            // Binding an unbound key makes a new entry, which takes the value read from the file
            // if there is one. If the key is already bound, the existing entry is returned and the
            // value reaches whoever bound it.
            World.BasePlugin.Config.Bind("Camera", "CameraDistanceWhileRiding", "", "").Value = "12";
            // In the stub camera, each frame subtracts scroll times m_zoomSens from the distance
            // before clamping. A scroll of -1 with a sensitivity of 10 turns the starting 4 m into
            // 14 m, which clamps to the 6 m limit.
            ZInput.ScrollWheel = -1f;
            World.Frame(player, Vector3.zero);
            World.Frame(player, Vector3.zero);
            ZInput.ScrollWheel = 0f;
            Console.WriteLine("camera zoomed out while riding: " + World.Camera.GetDistance().ToString("0.00") + " m (normal limit " + World.Camera.m_maxDistance + ")");

            // SetControls stops doodad control on a jump or crouch. The printed weapon shows
            // whether the hidden weapon came back.
            World.Frame(player, Vector3.zero, crouch: true);
            Console.WriteLine("== crouch: riding " + player.IsRiding() + ", weapon back: " + player.GetCurrentWeapon().m_shared.m_name);
            // 120 frames, two seconds at 60 frames per second, let the camera distance and slide
            // angle settle after getting off.
            for (int i = 0; i < 120; i++)
            {
                World.Frame(player, Vector3.zero);
            }
            Console.WriteLine("camera 2 s after getting off: " + World.Camera.GetDistance().ToString("0.00") + " m, slide angle " + creature.GetSlideAngle() +
                ", handle resting at " + Local(creature, grip.position));

            return 0;
        }

        private static void PrintRecipe(Recipe recipe)
        {
            Console.WriteLine("recipe: station " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "none") +
                " level " + recipe.m_minStationLevel + ", enabled " + recipe.m_enabled + ", needs " +
                string.Join(", ", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
        }

        /// <summary>Rides one second with this input and prints the speed and the gait.</summary>
        private static void Gait(string input, Player player, Character creature, Vector3 move, bool run)
        {
            // Twenty frames first let the speed settle. The distance covered over the next 60
            // frames, taken as one second, then gives metres per second.
            for (int i = 0; i < 20; i++)
            {
                World.Frame(player, move, run: run);
            }
            Vector3 start = creature.transform.position;
            for (int i = 0; i < 60; i++)
            {
                World.Frame(player, move, run: run);
            }
            float speed = Vector3.Distance(start, creature.transform.position);
            // Matches the measured speed to the creature's own walk, jog and run speeds within 0.1
            // m/s. For example, a wolf (walk 1.6, jog 4.5, run 8) covering 4.48 m reads as jog,
            // and a speed that matches none of them prints a question mark.
            string gait = Mathf.Abs(speed - creature.m_walkSpeed) < 0.1f ? "walk" : Mathf.Abs(speed - creature.m_speed) < 0.1f ? "jog" :
                Mathf.Abs(speed - creature.m_runSpeed) < 0.1f ? "run" : "?";
            Console.WriteLine(input + ": " + speed.ToString("0.00") + " m/s, " + gait);
        }

        /// <summary>
        /// Converts a world position into the creature's local space, so the printed offsets stay
        /// comparable as the creature moves and turns.
        /// </summary>
        private static Vector3 Local(Component creature, Vector3 world) => creature.transform.InverseTransformPoint(world);
    }
}
