/*
 * Picks up to three attack slots for a ridden creature from the items in its inventory. An item is
 * kept only if it has a primary attack, targets enemies and deals positive summed damage. Items
 * usable in the mount's current flying or walking state are preferred, and all kept items are used
 * when none qualify. Primary attacks fill slots first, one per distinct shared item data, and
 * secondary attacks then fill any slots left.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenberen.RideableTames.Controls
{
    internal sealed class AttackChoice { internal ItemDrop.ItemData Item; internal bool Secondary;
        internal static List<AttackChoice> For(Humanoid mount)
        {
            var all = mount.GetInventory().GetAllItems()
                .Where(i => i != null && i.m_shared != null && i.HavePrimaryAttack() &&
                    i.m_shared.m_aiTargetType == ItemDrop.ItemData.AiTarget.Enemy && Damage(i) > 0f).ToList();
            var ready = all.Where(i => mount.IsFlying() ? i.m_shared.m_aiWhenFlying : i.m_shared.m_aiWhenWalking).ToList();
            // Fastest interval first, then the strongest, then the ordinal name and prefab name, so every
            // peer builds the same slot order.
            var candidates = (ready.Count > 0 ? ready : all).OrderBy(i => i.m_shared.m_aiAttackInterval)
                .ThenByDescending(Damage).ThenBy(i => i.m_shared.m_name, StringComparer.Ordinal)
                .ThenBy(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : string.Empty, StringComparer.Ordinal).ToList();
            var result = new List<AttackChoice>();
            foreach (var item in candidates)
            {
                // Copies that share one m_shared count as the same weapon, so two copies of a
                // sword take a single slot.
                if (result.Any(c => c.Item.m_shared == item.m_shared)) continue;
                result.Add(new AttackChoice { Item = item });
                if (result.Count == 3) break;
            }
            // Second pass: with one distinct candidate that also has a secondary attack, the
            // result becomes [primary, secondary], which gives two slots.
            foreach (var item in candidates)
            {
                if (result.Count == 3) break;
                if (item.HaveSecondaryAttack() && !result.Any(c => c.Secondary && c.Item.m_shared == item.m_shared))
                    result.Add(new AttackChoice { Item = item, Secondary = true });
            }
            return result;
        }
        private static float Damage(ItemDrop.ItemData item)
        { var d = item.m_shared.m_damages; return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit; }
    }
}
