using HarmonyLib;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// Per-instance numbers: the backpack's shared data, weight and starting
/// durability are applied whenever the engine reads them.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData))]
internal static class ItemData_Weight
{
  /// <summary>
  /// The prefix runs before the engine reads the weight, so the values read are already the
  /// backpack's own.
  /// </summary>
  [HarmonyPrefix]
  [HarmonyPatch(nameof(ItemDrop.ItemData.GetWeight))]
  private static void GetWeight(ItemDrop.ItemData __instance)
  {
    Apply(__instance);
  }

  [HarmonyPrefix]
  [HarmonyPatch(nameof(ItemDrop.ItemData.GetNonStackedWeight))]
  private static void GetNonStackedWeight(ItemDrop.ItemData __instance)
  {
    Apply(__instance);
  }

  /// <summary>
  /// The typeof(int) picks the overload that takes a quality level.
  /// </summary>
  [HarmonyPrefix]
  [HarmonyPatch(nameof(ItemDrop.ItemData.GetMaxDurability), typeof(int))]
  private static void GetMaxDurability(ItemDrop.ItemData __instance)
  {
    Apply(__instance);
  }

  /// <summary>
  /// Only backpack and forge items are touched. Shared data is rewritten on every read, so
  /// whichever instance is read last sets what the shared object holds.
  /// </summary>
  private static void Apply(ItemDrop.ItemData item)
  {
    var forge = Content.IsForge(item);
    if (!forge && !Content.IsOurs(item)) return;
    Content.ApplyShared(item.m_shared, forge);
    item.m_shared.m_weight = Content.Weight(item);

    // The maximum depends on the level, and one backpack item is used for
    // every level. Each instance starts at its real level's maximum, and from
    // then on it keeps whatever durability it has, as every other item's does.
    var max = Content.MaxDurability(item.m_quality, forge);
    // An item with no custom data is never reset. The key marks the first read, so each instance
    // is set to its level's maximum once and later reads leave its wear alone.
    if (item.m_customData != null && !item.m_customData.ContainsKey(Content.SeenData))
    {
      item.m_customData[Content.SeenData] = "1";
      item.m_durability = max;
    }
  }
}

/// <summary>
/// Upgrading a pack that has a stonecutter keeps the stonecutter: whether the
/// pack being upgraded has one is noted around <c>InventoryGui.DoCrafting</c>,
/// and the pack added by that call gets it.
/// </summary>
[HarmonyPatch]
internal static class Upgrade_KeepsStonecutter
{
  // Set only around the call to DoCrafting.
  private static bool carry;

  /// <summary>
  /// The item being upgraded is noted before DoCrafting runs, because the call replaces it.
  /// </summary>
  [HarmonyPrefix]
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
  private static void DoCrafting(InventoryGui __instance)
  {
    var old = Access.CraftUpgradeItem(__instance);
    carry = Content.IsOurs(old) && Content.HasCutter(old);
  }

  /// <summary>
  /// The finalizer runs even if DoCrafting throws, so the flag never carries over into an unrelated
  /// AddItem.
  /// </summary>
  [HarmonyFinalizer]
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
  private static void DoCraftingDone()
  {
    carry = false;
  }

  [HarmonyPostfix]
  [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
  private static void AddItem(Inventory __instance, ItemDrop.ItemData __result)
  {
    // Only the first backpack added during the call gets the stonecutter. The flag is cleared so a
    // second AddItem in the same call does not get one too.
    if (!carry || !Content.IsOurs(__result)) return;
    Content.SetCutter(__result, true);
    // The inventory total is recomputed because the item just changed.
    Access.UpdateTotalWeight(__instance);
    carry = false;
  }
}

/// <summary>
/// Adds the backpack's details to its tooltip.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class ItemData_GetTooltip
{
  private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
  {
    // Clamping keeps out-of-range levels, such as 0, within the table of the matching item, which
    // for a forge is its own maximum.
    if (Content.IsOurs(item)) __result += Content.Tooltip(Mathf.Clamp(qualityLevel, 1, Content.MaxLevel), Content.HasCutter(item));
    else if (Content.IsForge(item)) __result += Content.ForgeTooltip(Mathf.Clamp(qualityLevel, 1, Content.ForgeMaxLevel));
  }
}
