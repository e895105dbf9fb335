// Stand-in for the Jotunn modding library's managers: cloned prefabs and custom items joining the game's databases.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers;

public class PrefabManager
{
    public static PrefabManager Instance { get; } = new PrefabManager();
    public static event Action OnVanillaPrefabsAvailable;
    readonly Dictionary<string, GameObject> prefabs = new();
    GameObject holder; // inactive parent of the clones, so they stay asleep like prefabs

    /// <summary>The stand-in's hook: the host calls it once the game's prefabs exist.</summary>
    public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
        GameObject original = GetPrefab(baseName);
        if (original == null) return null;
        if (holder == null) { holder = new GameObject("JotunnPrefabs"); holder.SetActive(false); }
        GameObject clone = UnityEngine.Object.Instantiate(original, holder.transform);
        clone.name = name;
        prefabs[name] = clone;
        return clone;
    }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
        GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        return found == null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : found;
    }
}

public class ItemManager
{
    public static ItemManager Instance { get; } = new ItemManager();
    readonly List<CustomItem> items = new();

    /// <summary>Applies the item's config to its shared data, builds its recipe and adds both to ObjectDB (and the prefab to ZNetScene).</summary>
    public bool AddItem(CustomItem item)
    {
        if (item == null || item.ItemPrefab == null || item.ItemDrop == null) return false;
        GameObject prefab = item.ItemPrefab;
        if (items.Exists(i => i.ItemPrefab != null && i.ItemPrefab.name == prefab.name)) return false;
        ItemConfig config = item.ItemConfig ?? new ItemConfig();
        ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
        if (!string.IsNullOrEmpty(config.Name)) shared.m_name = config.Name;
        if (!string.IsNullOrEmpty(config.Description)) shared.m_description = config.Description;
        if (config.Icons != null) shared.m_icons = config.Icons;

        var resources = new List<Piece.Requirement>();
        foreach (RequirementConfig req in config.Requirements ?? new RequirementConfig[0])
        {
            GameObject resource = req != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(req.Item) : null;
            ItemDrop drop = resource != null ? resource.GetComponent<ItemDrop>() : null;
            if (drop != null) resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = req.Amount, m_amountPerLevel = req.AmountPerLevel, m_recover = req.Recover });
        }
        string stationName = CraftingStations.GetInternalName(config.CraftingStation);
        GameObject station = !string.IsNullOrEmpty(stationName) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(stationName) : null;
        var recipe = new Recipe
        {
            m_item = item.ItemDrop, m_amount = config.Amount, m_enabled = config.Enabled, m_minStationLevel = config.MinStationLevel,
            m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null, m_resources = resources.ToArray(),
        };

        items.Add(item);
        // This stub writes the item, its prefab and its recipe into ObjectDB and ZNetScene at
        // once, and only into those that exist at the time of this call; Jotunn instead keeps the
        // item and adds it to the game's databases each time they load.
        if (ObjectDB.instance != null)
        {
            if (!ObjectDB.instance.m_items.Contains(prefab)) ObjectDB.instance.m_items.Add(prefab);
            ObjectDB.instance.m_recipes.Add(recipe);
        }
        if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        return true;
    }
}
