/*
 * Harmony patches that charge wear to the bench the local player is using, and that can refuse
 * some repairs. Each Prefix stores the current bench in a static field. The matching Postfix takes
 * that bench and clears the field, so one action wears it at most once. Repairs count as done only
 * by comparing worn-item counts from before and after the call.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace CysaLia.WorkbenchPack
{
    // Wear on the benches the backpack set up: one use per craft (times the
    // craft multiplier) and one per item that a repair actually fixed.
    internal static class Durability
    {
        // Who spent what, remembered between Prefix and Finalizer.
        private static IBench crafting, repairing;
        /// <summary>
        /// Worn-item count taken in the repair Prefix, compared in its Postfix.
        /// </summary>
        private static int wornBefore;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class InventoryGui_DoCrafting
        {
            private static void Prefix(InventoryGui __instance)
            {
                // A bench is recorded only when the recipe's station name matches the station in
                // use; otherwise crafting stays null and ConsumeResources adds no wear.
                Recipe recipe = Access.CraftRecipe.Invoke(__instance);
                Player player = Player.m_localPlayer;
                CraftingStation here = player ? player.GetCurrentCraftingStation() : null;
                crafting = recipe && recipe.m_craftingStation && here
                    && recipe.m_craftingStation.m_name == here.m_name
                    ? Stations.Current(player) : null;
            }

            // Finalizer, so the flag is cleared even when crafting throws.
            private static void Finalizer() { crafting = null; }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class Player_ConsumeResources
        {
            private static void Postfix(int multiplier)
            {
                if (crafting == null) return;
                // Cleared before wearing, so a second ConsumeResources call during the same craft
                // adds nothing.
                IBench bench = crafting;
                crafting = null;

                // A multiplier of zero or less counts as one; with WearPerUse 2 and multiplier 3
                // the bench loses 6.
                bench.Wear(Settings.WearPerUse.Value * Mathf.Max(1, multiplier));
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.RepairOneItem))]
        private static class InventoryGui_RepairOneItem
        {
            private static void Prefix()
            {
                Player player = Player.m_localPlayer;
                repairing = Stations.Current(player);
                // Without a bench no count is taken, and the Postfix skips wear because bench is
                // null.
                wornBefore = repairing != null ? CountWorn(player) : 0;
            }

            // A repair only counts when the number of worn items went down.
            private static void Postfix()
            {
                IBench bench = repairing;
                repairing = null;

                // For example, 4 worn items before and 3 after charges one use.
                if (bench != null && Player.m_localPlayer
                    && CountWorn(Player.m_localPlayer) < wornBefore)
                    bench.Wear(Settings.WearPerUse.Value);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
        private static class InventoryGui_CanRepair
        {
            private static void Postfix(ItemDrop.ItemData item, ref bool __result)
            {
                Player player = Player.m_localPlayer;
                // Only repairs the game already allows, on items that Content marks as its own or
                // as a forge item, are checked further.
                if (!__result || (!Content.IsOurs(item) && !Content.IsForge(item))
                    || !player || player.NoCostCheat()) return;
                CraftingStation here = player.GetCurrentCraftingStation();
                if (!here) return;

                // A pack cannot repair the item it was set up from.
                if (Stations.TryGet(here, out IBench bench) && bench is BackBench bb
                    && bb.IsFor(item)) { __result = false; return; }

                // For example, a level 2 station refuses an item of quality 3.
                if (Settings.RepairNeedsLevel.Value && here.GetLevel() < item.m_quality)
                    __result = false;
            }
        }

        private static int CountWorn(Player player)
        {
            // The list is shared and cleared on each call, so the count covers only this inventory
            // read.
            worn.Clear();
            player.GetInventory().GetWornItems(worn);
            return worn.Count;
        }

        private static readonly List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
    }
}
