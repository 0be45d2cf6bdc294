using System.Linq;
using HarmonyLib;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// A backpack anywhere in the inventory, worn or in the bag, slows walking,
/// running and swimming: a workbench backpack by "Slower while carried", a
/// forge backpack by its own percent on top.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
internal static class Player_GetEquipmentMovementModifier
{
    private static void Postfix(Player __instance, ref float __result)
    {
        var items = __instance.GetInventory().GetAllItems();
        if (items.Any(Content.IsOurs)) __result -= Settings.SlowPercent.Value / 100f;
        if (items.Any(Content.IsForge)) __result -= Settings.ForgeSlowPercent.Value / 100f;
    }
}
