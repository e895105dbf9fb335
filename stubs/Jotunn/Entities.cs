// Stand-in for the Jotunn modding library's entities (a custom item) and its Utils namespace.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
            ItemConfig = itemConfig;
        }
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }
        public ItemConfig ItemConfig { get; }
    }
}

namespace Jotunn.Utils
{
    // Nothing in Jotunn.Utils is called; this internal type only makes the namespace exist for `using Jotunn.Utils;`.
    internal static class NamespaceMarker { }
}
