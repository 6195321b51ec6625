using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeenieHutJrDifficultyManager
{
    /// <summary>
    /// Replaces the item half of the game's death penalty for the local player. Skill loss is
    /// decided separately in SkillLoss.
    /// </summary>
    internal static class DeathPenalty
    {
        // The hotbar: indices 0..7 along the top row of the inventory grid.
        public const int HotbarSlots = 8;

        // The world key under which the world keeps every item on death.
        private const GlobalKeys NoItemLossKey = (GlobalKeys)23;

        // True when the mod should replace the game's death penalty.
        public static bool Handles(Player player)
        {
            // Unlike SkillLoss.Handles, this also checks Mode. In Vanilla mode the game keeps
            // handling items, while skills still follow the KeepSkillsOnDeath switches.
            return Plugin.Enabled.Value
                && Plugin.Mode.Value != DeathMode.Vanilla
                && player != null && player == Player.m_localPlayer;
        }

        public static void OnDeath(Player player)
        {
            // A death is hard when the time alive since the last death exceeds
            // m_hardDeathCooldown; on a soft death the game does not touch the skills.
            bool hard = player.m_timeSinceDeath > player.m_hardDeathCooldown;
            Plugin.Log.LogInfo($"Death: {(hard ? "hard" : "soft")} ({player.m_timeSinceDeath:0} s of play since the last death, {player.m_hardDeathCooldown:0} s needed); skills {(hard ? "are checked" : "are not touched by the game, so no skill is lowered")}");

            Inventory inventory = player.m_inventory;
            // An empty or absent inventory never gets a grave.
            if (inventory == null || inventory.NrOfItems() == 0)
            {
                return; // nothing to keep and nothing to bury
            }
            // "No Item Loss": the world keeps the item grid on death, so a grave would
            // hold items the player still has: do not create one at all.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(NoItemLossKey))
            {
                Plugin.Log.LogInfo("Death: the world keeps every item (no item loss), so nothing goes to a grave");
                return;
            }

            // The world's no-item-loss key is checked before the mode, so even WeenieHutJr creates
            // no grave in such a world.
            DeathMode mode = Plugin.Mode.Value;
            if (mode == DeathMode.SuperWeenieHutJr)
            {
                // This returns before KeepReason runs, so nothing is unequipped and DraggableUI is
                // never asked.
                Plugin.Log.LogInfo($"Death: {mode}, {inventory.NrOfItems()} item(s) kept, no grave");
                return;
            }

            // WeenieHutJr: decide item by item, bury the rest.
            var forGrave = new List<ItemDrop.ItemData>();
            // Counts kept items per reason, for the log summary only.
            var keptBy   = new Dictionary<string, int>();
            int keptCount = 0;
            // Items are only collected here. Removal waits for MoveToGrave, so the inventory is
            // never changed while this loop walks it.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string reason = KeepReason(item);
                if (reason == null)
                {
                    forGrave.Add(item);
                    Plugin.Log.LogDebug($"Death: {item.m_shared.m_name} x{item.m_stack} at ({item.m_gridPos.x}, {item.m_gridPos.y}) goes to the grave");
                    continue;
                }
                keptCount++;
                // TryGetValue leaves n at 0 for a new reason, so the first item of a reason counts
                // as 1.
                keptBy.TryGetValue(reason, out int n);
                keptBy[reason] = n + 1;
                Plugin.Log.LogDebug($"Death: {item.m_shared.m_name} x{item.m_stack} at ({item.m_gridPos.x}, {item.m_gridPos.y}) kept: {reason}");
            }
            if (forGrave.Count == 0)
            {
                Plugin.Log.LogInfo($"Death: {mode}, {keptCount} item(s) kept ({Describe(keptBy)}), nothing for a grave");
                return;
            }

            // Unequip what goes to the grave before anything moves: the equipped flags
            // and the model attachments must match the inventory.
            foreach (ItemDrop.ItemData item in forGrave)
            {
                if (item.m_equipped)
                {
                    player.UnequipItem(item, false);
                }
            }

            // Bury the remaining items.
            GameObject grave = Object.Instantiate(player.m_tombstone, player.GetCenterPoint(), player.transform.rotation);
            MoveToGrave(grave.GetComponent<Container>().GetInventory(), inventory, forGrave);
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            grave.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
            Plugin.Log.LogInfo($"Death: {mode}, {keptCount} item(s) kept ({Describe(keptBy)}), {forGrave.Count} to the grave");
        }

        // Why this item stays, or null if it goes to the grave.
        internal static string KeepReason(ItemDrop.ItemData item)
        {
            // The first match wins: quest item, then equipped, then hotbar, then DraggableUI slot.
            // An equipped item in a hotbar slot whose switch is off still stays while KeepEquipped
            // is on.
            if (item.m_shared.m_questItem)
            {
                return "quest item"; // quest items always stay
            }
            if (Plugin.KeepEquipped.Value && item.m_equipped)
            {
                return "equipped"; // armour, cape, belt, trinket, weapon, shield, loaded arrow
            }
            var p = item.m_gridPos;
            // Only the top row, columns 0 to 7. For example, cell (3, 0) reads KeepSlots[3] and is
            // reported as "slot 4".
            bool hotbar = p.y == 0 && p.x >= 0 && p.x < HotbarSlots;
            if (hotbar)
            {
                // A hotbar cell never falls through to DraggableUI, even when its slot switch is
                // off.
                return Plugin.KeepSlots[p.x].Value ? $"slot {p.x + 1}" : null;
            }
            switch (DraggableUILink.ExtraSlotKindAt(p.x, p.y))
            {
                case "Arrow":    return Plugin.KeepArrows.Value ? "arrow slot" : null;
                case "Consumable": return Plugin.KeepConsumables.Value ? "consumable slot" : null;
                case "Food":     return Plugin.KeepFood.Value ? "food slot" : null;
                default:         return null; // the main grid, or a slot another mod owns
            }
        }

        // Moves the items already chosen for the grave into the grave's inventory.
        private static void MoveToGrave(Inventory grave, Inventory from, List<ItemDrop.ItemData> items)
        {
            // The prefab's own contents are discarded. The grid gets the player's size, so every
            // item keeps its m_gridPos and still fits.
            grave.m_inventory.Clear();
            grave.m_width = from.m_width;
            grave.m_height = from.m_height;
            foreach (ItemDrop.ItemData item in items)
            {
                grave.m_inventory.Add(item);
                // The same item objects change owner. Removing from the player's list is safe here
                // because the loop walks the separate forGrave list.
                from.m_inventory.Remove(item);
            }
            from.Changed(false, false);
            grave.Changed(false, false);
        }

        /// <summary>
        /// Returns "none" for an empty dictionary. Otherwise it returns pairs such as "slot 1 2,
        /// equipped 5".
        /// </summary>
        private static string Describe(Dictionary<string, int> counts)
        {
            if (counts.Count == 0)
            {
                return "none";
            }
            var parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                parts.Add(pair.Key + " " + pair.Value);
            }
            return string.Join(", ", parts);
        }
    }
}
