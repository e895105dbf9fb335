/*
 * Binds the saddle recipe settings and one enable setting per mount, and routes a change to any of
 * them into a rebuild of the saddle recipe. It also hooks saddle registration and saddle
 * attachment onto the point where the game's prefabs become available, and starts the riding
 * extension. Awake has to run before that prefab event is raised, because Awake is where both
 * handlers are subscribed. The extension started at the end of Awake is shut down again in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;

namespace RideableTames
{
    /// <summary>The loader's entry point: the recipe and mount settings, the saddle item, the saddles
    /// on the mounts and the riding extension.</summary>
    [BepInPlugin(Guid, "RideableTames", "1.0.0")]
    public sealed class RideableTamesPlugin : BaseUnityPlugin
    {
        public const string Guid = "ellezo.valheim.rideabletames";

        internal static ManualLogSource Log;
        internal static ConfigEntry<string> Station;
        internal static ConfigEntry<int> StationLevel;
        internal static ConfigEntry<string> Recipe;
        /// <summary>One enable setting per mount, keyed by its shape.</summary>
        internal static readonly Dictionary<MountShape, ConfigEntry<bool>> MountEnabled = new Dictionary<MountShape, ConfigEntry<bool>>();

        private void Awake()
        {
            Log = Logger;
            Station = Config.Bind("Recipe", "Station", "Workbench",
                "Crafting station of the saddle, such as Workbench or Forge; an unknown name needs no station.");
            StationLevel = Config.Bind("Recipe", "StationLevel", 1, "Minimum level of the crafting station.");
            Recipe = Config.Bind("Recipe", "Recipe", "LeatherScraps:5", "Ingredients as Item:amount, separated by commas.");
            // The station, its level and the ingredients share one handler, so a change to any of
            // them rebuilds the whole recipe and not just the changed part.
            Station.SettingChanged += RecipeChanged;
            StationLevel.SettingChanged += RecipeChanged;
            Recipe.SettingChanged += RecipeChanged;
            // Each mount's key is its prefab name under the Mounts section. Every mount starts
            // enabled, and toggling one also rebuilds the recipe through the same handler.
            foreach (MountShape shape in MountShapes.All)
            {
                ConfigEntry<bool> enabled = Config.Bind("Mounts", shape.Prefab, true,
                    "A tamed " + shape.Prefab + " can wear the saddle.");
                enabled.SettingChanged += RecipeChanged;
                MountEnabled[shape] = enabled;
            }

            // Multicast handlers run in subscription order, so the saddle item is registered
            // before Mounts.AddSaddles runs on the same event.
            PrefabManager.OnVanillaPrefabsAvailable += SaddleItem.Register;
            PrefabManager.OnVanillaPrefabsAvailable += Mounts.AddSaddles;
            Zenberen.RideableTames.Runtime.Initialize(this);
        }

        /// <summary>The riding extension runs its per-frame work after this method.</summary>
        private void Update()
        {
        }

        private void OnDestroy()
        {
            Zenberen.RideableTames.Runtime.Shutdown();
        }

        private static void RecipeChanged(object sender, EventArgs args)
        {
            SaddleItem.ApplyRecipe();
        }
    }
}
