/*
 * Creates the tame saddle as a Jotunn item cloned from the lox saddle, and keeps its crafting
 * recipe in line with the plugin's settings. Register runs once vanilla prefabs exist. It clones
 * the prefab, swaps in the generated model unless the game is headless, sets the shared item data
 * and the recipe config, and hands the item to Jotunn's ItemManager. ParseRecipe turns the
 * comma-separated setting into requirements, both for that config and for ApplyRecipe, which later
 * rewrites the live ObjectDB recipe it finds by prefab name. Prefab and Drop are set only after
 * Jotunn accepts the item.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RideableTames
{
    /// <summary>The saddle item and the tamed-only fit of the chosen animal.</summary>
    internal static class SaddleItem
    {
        /// <summary>
        /// The clone's name; ApplyRecipe finds the live recipe by comparing the recipe item's
        /// GameObject name with this value.
        /// </summary>
        public const string PrefabName = "Q8_TameSaddle";
        /// <summary>
        /// IsSaddle recognises the item by this shared name, so it must stay equal to what Register
        /// writes into m_shared.m_name.
        /// </summary>
        public const string NameToken = "$item_q8rt_saddle";
        public const string DescriptionToken = "$item_q8rt_saddle_desc";
        private const string BasePrefabName = "SaddleLox";
        public static readonly int LegacyHash = "BoarSaddle".GetStableHashCode();

        /// <summary>
        /// Both stay null until AddItem succeeds, so a null value means the saddle was not
        /// registered.
        /// </summary>
        public static GameObject Prefab;
        public static ItemDrop Drop;

        public static bool IsSaddle(ItemDrop.ItemData item) =>
            item != null && item.m_shared != null && item.m_shared.m_name == NameToken;

        public static void Register()
        {
            // Unsubscribing before anything else means a later raise of the event cannot clone and
            // register a second saddle, even when this run returns early.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefabName);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // A missing base prefab leaves prefab null, and a clone without ItemDrop cannot be an
            // item; either case ends here with nothing registered.
            if (item == null)
            {
                RideableTamesPlugin.Log.LogError("Base prefab " + BasePrefabName +
                    " not found, the saddle is not added.");
                return;
            }

            // Without a graphics device the model, icon and crafting setup are skipped, but the
            // item and its shared data are still registered.
            bool headless = SaddleLook.Headless;
            if (!headless)
            {
                // A failed model build is only logged, so the item is still added with whatever
                // visuals the clone had when the build stopped.
                try { BuildVisuals(prefab); }
                catch (System.Exception ex)
                {
                    RideableTamesPlugin.Log.LogWarning("Could not build the saddle model: " + ex.Message);
                }
            }

            item.m_autoDestroy = false;
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = DescriptionToken;
            shared.m_weight = 8f;
            shared.m_teleportable = true;
            shared.m_value = 0;
            // The drop prefab points at the clone rather than the lox saddle, so dropping the item
            // spawns this prefab.
            item.m_itemData.m_dropPrefab = prefab;

            ItemConfig config = new ItemConfig { Name = NameToken, Description = DescriptionToken };
            if (!headless)
            {
                config.CraftingStation = RideableTamesPlugin.Station.Value;
                config.MinStationLevel = RideableTamesPlugin.StationLevel.Value;
                config.Amount = 1;
                config.Enabled = Mounts.AnyEnabled;
                config.Icons = new Sprite[] { SaddleLook.Icon };
                // ParseRecipe never returns an empty list, so the configured recipe always has at
                // least one requirement.
                config.Requirements = ParseRecipe(RideableTamesPlugin.Recipe.Value).ToArray();
            }

            CustomItem custom = new CustomItem(prefab, fixReference: false, config);
            if (!ItemManager.Instance.AddItem(custom))
            {
                RideableTamesPlugin.Log.LogError("Jotunn rejected the saddle item.");
                return;
            }
            Prefab = prefab;
            Drop = item;
        }

        /// <summary>Replaces the cloned model with the generated saddle mesh.</summary>
        private static void BuildVisuals(GameObject prefab)
        {
            // Children are destroyed from the last index down, because DestroyImmediate removes
            // each one at once and would shift the indices still to be visited.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }
            LODGroup lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
            {
                Object.DestroyImmediate(lod);
            }

            Mesh mesh = SaddleLook.ItemMesh;
            Bounds bounds = mesh.bounds;
            GameObject body = new GameObject("model");
            body.layer = prefab.layer;
            body.transform.SetParent(prefab.transform, false);
            // Raising the body by -bounds.min.y puts the mesh's lowest point at the prefab's
            // origin; for bounds.min.y = -0.04 the model sits 0.04 higher.
            body.transform.localPosition = new Vector3(0f, -bounds.min.y, 0f);
            MeshFilter filter = body.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = SaddleLook.Material;

            // This keeps the dropped item a solid body.
            if (prefab.GetComponentInChildren<Collider>(true) == null)
            {
                // After the children are gone only the root can hold a collider; the box takes the
                // mesh bounds with the same lift as the body, so the two line up.
                BoxCollider collider = prefab.AddComponent<BoxCollider>();
                collider.center = bounds.center + new Vector3(0f, -bounds.min.y, 0f);
                collider.size = bounds.size;
            }
        }

        /// <summary>Parses the recipe setting. Malformed entries are skipped; without any
        /// valid entry the recipe falls back to 5 LeatherScraps.</summary>
        internal static List<RequirementConfig> ParseRecipe(string text)
        {
            List<RequirementConfig> requirements = new List<RequirementConfig>();
            // A null setting counts as empty, and empty pieces such as the gap in 'A:1,,B:2' are
            // dropped by the split.
            string[] entries = (text ?? "").Split(new char[] { ',' },
                System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string[] parts = entry.Split(new char[] { ':' });
                int amount;
                // An entry needs exactly one colon, a non-blank name and a whole amount of at
                // least 1: 'Wood:10' passes, while 'Wood:0', 'Wood' and 'Wood:1:2' are logged and
                // skipped.
                if (parts.Length != 2 || parts[0].Trim().Length == 0 ||
                    !int.TryParse(parts[1].Trim(), out amount) || amount < 1)
                {
                    RideableTamesPlugin.Log.LogWarning("Recipe entry '" + entry +
                        "' is ignored, expected Item:amount.");
                    continue;
                }
                // Names are only trimmed here; whether the item exists is checked later by
                // ApplyRecipe, not by the parse.
                requirements.Add(new RequirementConfig(parts[0].Trim(), amount, 0, true));
            }
            if (requirements.Count == 0)
            {
                requirements.Add(new RequirementConfig("LeatherScraps", 5, 0, true));
            }
            return requirements;
        }

        /// <summary>Applies the configured recipe to the registered recipe.</summary>
        internal static void ApplyRecipe()
        {
            // Without ObjectDB, or before the saddle's recipe is in it, there is nothing to update
            // and the call returns.
            if (ObjectDB.instance == null)
            {
                return;
            }
            Recipe recipe = ObjectDB.instance.m_recipes.Find(delegate (Recipe r) {
                return r != null && r.m_item != null &&
                    r.m_item.gameObject.name == PrefabName;
            });
            if (recipe == null)
            {
                return;
            }

            recipe.m_enabled = Mounts.AnyEnabled;
            // The level is raised to at least 1, so a setting of 0 or less becomes 1.
            recipe.m_minStationLevel = Mathf.Max(1, RideableTamesPlugin.StationLevel.Value);
            string internalName = CraftingStations.GetInternalName(RideableTamesPlugin.Station.Value);
            // An empty internal name clears the station, an unknown one keeps the previous
            // station, and without ZNetScene the station is not touched at all.
            if (string.IsNullOrEmpty(internalName))
            {
                recipe.m_craftingStation = null;
            }
            else if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(internalName);
                CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                if (station != null)
                {
                    recipe.m_craftingStation = station;
                }
                else
                {
                    RideableTamesPlugin.Log.LogWarning("Crafting station '" +
                        RideableTamesPlugin.Station.Value +
                        "' does not exist, the station is left as it was.");
                }
            }

            List<Piece.Requirement> resources = new List<Piece.Requirement>();
            foreach (RequirementConfig config in ParseRecipe(RideableTamesPlugin.Recipe.Value))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(config.Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    RideableTamesPlugin.Log.LogWarning("Recipe item '" + config.Item +
                        "' does not exist and is ignored.");
                    continue;
                }
                resources.Add(new Piece.Requirement {
                    m_resItem = drop,
                    m_amount = config.Amount,
                    m_amountPerLevel = 0,
                    m_recover = true
                });
            }
            // If no configured item resolved, the recipe keeps its previous requirements instead
            // of being emptied.
            if (resources.Count > 0)
            {
                recipe.m_resources = resources.ToArray();
            }
        }
    }
}
