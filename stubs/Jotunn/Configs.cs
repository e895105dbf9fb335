// Stand-in for the Jotunn modding library's configs: item and requirement settings, station names, config-manager attributes.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Tags a setting for the configuration manager (IsAdminOnly: only an admin may change it).</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; } = string.Empty;
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item = null, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public static class CraftingStations
    {
        public const string None = "";
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
        public const string Stonecutter = "piece_stonecutter";
        public const string Cauldron = "piece_cauldron";
        public const string ArtisanTable = "piece_artisanstation";
        public const string BlackForge = "blackforge";
        public const string GaldrTable = "piece_magetable";
        public const string MeadCauldron = "piece_MeadCauldron";

        static readonly Dictionary<string, string> internalNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { nameof(None), None }, { nameof(Workbench), Workbench }, { nameof(Forge), Forge },
            { nameof(Stonecutter), Stonecutter }, { nameof(Cauldron), Cauldron }, { nameof(ArtisanTable), ArtisanTable },
            { nameof(BlackForge), BlackForge }, { nameof(GaldrTable), GaldrTable }, { nameof(MeadCauldron), MeadCauldron },
        };

        /// <summary>The prefab name of a station given by its friendly or prefab name; "" for None, null if unknown.</summary>
        public static string GetInternalName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (internalNames.TryGetValue(name, out string internalName)) return internalName;
            // A name that is neither a known friendly name nor a known prefab name gives null in
            // this stub, unlike Jotunn, which returns the given name unchanged so that custom
            // stations pass through.
            return internalNames.ContainsValue(name) ? name : null;
        }
    }
}
