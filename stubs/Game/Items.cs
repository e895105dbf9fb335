// Stand-in for the host game's item, recipe and registry classes: plain data and lookups, no UI.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public bool m_autoDestroy = true;
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friend }

        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public float m_aiAttackInterval = 2f;
        }
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    /// <summary>How long the attacker stays in the attack, in seconds.</summary>
    public float m_attackDuration = 0.6f;
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// Always appends to a plain list and cannot fail, with no slots, stacking or weight limit; the
    /// game's own inventory places items on its grid, stacks them and refuses them when it is full.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

/// <summary>The game's item and recipe registry; the game's start fills m_items.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && Utils.GetPrefabName(item) == name);
}

/// <summary>The game's registry of network prefabs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && Utils.GetPrefabName(prefab) == name);
}
