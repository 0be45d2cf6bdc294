/*
 * AddStation puts a second CraftingStation on a placed pack's object, copying the game
 * stonecutter's name, icon, skill and effects, and registers it with Stations in the cutter role
 * so its range follows the bench. Crafting the cutter recipe is caught in DoCrafting: no item is
 * made; instead, Install marks a backpack as carrying a stonecutter and charges the other
 * materials. The CanAddItem postfix reports room for the cutter item even in a full inventory,
 * since Install never adds it.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// The backpack's own stonecutter: the station a pack carries once a
/// stonecutter has been fitted, and the recipe that fits it.
/// </summary>
internal static class Stonecutter
{
  #region The station for a placed backpack
  /// <summary>
  /// Adds a stonecutter station to the host, copied from the game's
  /// stonecutter, with the configured range.
  /// </summary>
  public static CraftingStation AddStation(GameObject host, IBench bench)
  {
    var proto = Content.Stonecutter;
    // Without the game's stonecutter to copy, no station is added and null is returned.
    if (!proto) return null;

    var station = host.AddComponent<CraftingStation>();
    station.m_name = proto.m_name;
    station.m_icon = proto.m_icon;
    station.m_discoverRange = proto.m_discoverRange;
    // This is only the starting range; the GetExtensions prefix recomputes it from the bench on
    // every call.
    station.m_rangeBuild = Settings.CutterRadius.Value;
    station.m_extraRangePerLevel = 0f;
    station.m_craftRequireRoof = false;
    station.m_craftRequireFire = false;
    station.m_roofCheckPoint = host.transform;
    station.m_connectionPoint = host.transform;
    station.m_showBasicRecipies = false;
    station.m_useDistance = 0f;
    station.m_useAnimation = 0;
    station.m_craftingSkill = proto.m_craftingSkill;
    station.m_hasCraftTab = proto.m_hasCraftTab;
    station.m_canRepair = false;
    station.m_upgrader = false;
    station.m_craftItemEffects = proto.m_craftItemEffects;
    station.m_craftItemDoneEffects = proto.m_craftItemDoneEffects;
    station.m_repairItemDoneEffects = proto.m_repairItemDoneEffects;
    station.m_craftItemDoneFailEffects = proto.m_craftItemDoneFailEffects;
    // The cutter role makes GetLevel report 1 and keeps the station out of TryGet.
    Stations.Register(station, bench, Role.Cutter);
    return station;
  }
  #endregion

  #region Installing the cutter recipe (a plain Harmony intercept)
  [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
  private static class InventoryGui_DoCrafting
  {
    private static bool Prefix(InventoryGui __instance, Player player)
    {
      var recipe = Access.CraftRecipe(__instance);
      // Any other recipe crafts normally; the cutter recipe skips the original DoCrafting
      // entirely.
      if (!recipe || !recipe.m_item || recipe.m_item.name != Content.CutterItemName) return true;
      Install(player, recipe);
      return false;
    }

    private static void Install(Player player, Recipe recipe)
    {
      // Only the local player's own crafting fits a cutter.
      if (!player || player != Player.m_localPlayer) return;
      var inventory = player.GetInventory();
      var worn = Worn.Item(player);
      // A worn pack without a cutter is preferred; otherwise the first such pack in the inventory
      // gets it.
      var target = worn is not null && !Content.HasCutter(worn)
          ? worn : inventory.GetAllItems().FirstOrDefault(i => Content.IsOurs(i) && !Content.HasCutter(i));
      if (target is null) { player.Message(MessageHud.MessageType.Center, "$shack_benchpack_cutterneed"); return; }

      // Costs are skipped under the no-cost cheat or the NoCraftCost global key.
      if (!(player.NoCostCheat() || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))))
      {
        if (!player.HaveRequirements(recipe, false, 1, 1)) { player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
        // The backpack requirement is dropped here, so only the stonecutter materials are consumed
        // and the fitted pack stays.
        var resources = recipe.m_resources.Where(r => r.m_resItem && !Content.IsOurs(r.m_resItem.m_itemData)).ToArray();
        player.ConsumeResources(resources, 1, -1, 1);
      }

      Content.SetCutter(target, true);
      // Total weight is recalculated after SetCutter, as the upgrade path also does.
      Access.UpdateTotalWeight(inventory);
      var craftingStation = player.GetCurrentCraftingStation();
      if (craftingStation) craftingStation.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
      player.Message(MessageHud.MessageType.Center, "$shack_benchpack_cutteradded");
      // The crafting panel is refreshed so the recipe list reflects the fitted cutter.
      if (InventoryGui.instance && InventoryGui.IsVisible()) Access.UpdateCraftingPanel(InventoryGui.instance, false);
    }
  }

  [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(GameObject), typeof(int))]
  private static class Inventory_CanAddItem
  {
    private static void Postfix(GameObject prefab, ref bool __result)
    {
      if (!__result && prefab && prefab.name == Content.CutterItemName) __result = true;
    }
  }
  #endregion
}
