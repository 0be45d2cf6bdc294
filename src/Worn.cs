using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// A bench the backpack makes: worn on a player's back, or set down.
/// </summary>
internal interface IBench
{
    bool Worn { get; }
    int Level { get; }
    bool Broken { get; }
    bool HasCutter { get; }
    void Wear(float amount);
}

/// <summary>What a registered station is to its bench.</summary>
internal enum Role { Workbench, Forge, Cutter }

/// <summary>
/// The bench of one worn backpack item: its level, durability and
/// stonecutter are the item's own.
/// </summary>
internal class BackBench : IBench
{
    private readonly ItemDrop.ItemData item;

    public BackBench(ItemDrop.ItemData item) { this.item = item; }

    public bool Worn => true;
    public int Level => Mathf.Clamp(item.m_quality, 1, Content.MaxLevel);
    public bool Broken => Content.Broken(item);
    public bool HasCutter => Content.HasCutter(item);

    public bool IsFor(ItemDrop.ItemData other) => other == item;

    public void Wear(float amount)
    {
        if (amount > 0f) item.m_durability = Mathf.Max(0f, item.m_durability - amount);
    }
}

/// <summary>
/// The backpack a player wears: a workbench at its level on the local
/// player's back (and its stonecutter, when it has one), with the model
/// on the back bone.
/// </summary>
internal static class Worn
{
    // The stations on the local player's back, and what they were set up for.
    private static GameObject back;
    private static CraftingStation station, cutter;
    private static ItemDrop.ItemData setUpFor;
    private static bool setUpWithCutter;
    private static int setUpAt;

    /// <summary>The utility-slot item when it is a Workbench backpack, else null.</summary>
    public static ItemDrop.ItemData Item(Player player)
    {
        ItemDrop.ItemData item = player ? Access.UtilityItem(player) : null;
        return Content.IsOurs(item) ? item : null;
    }

    /// <summary>Called every frame from the plugin: the stations follow what is worn.</summary>
    public static void Update()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = Item(player);
        if (item == setUpFor && (item == null || back) && Content.HasCutter(item) == setUpWithCutter
            && setUpAt == Settings.Version) return;

        CraftingStation was = station;
        Stations.Unregister(station);
        Stations.Unregister(cutter);
        if (back) Object.Destroy(back);
        back = null;
        station = cutter = null;
        setUpFor = item;
        setUpWithCutter = Content.HasCutter(item);
        setUpAt = Settings.Version;
        if (item == null || !Content.Workbench) return;

        // a copy of the vanilla workbench's station, carried by the player
        back = new GameObject("ShackBackBench");
        back.transform.SetParent(player.transform, false);
        station = back.AddComponent<CraftingStation>();
        CraftingStation proto = Content.Workbench;
        station.m_name = proto.m_name;
        station.m_icon = proto.m_icon;
        station.m_craftingSkill = proto.m_craftingSkill;
        station.m_hasCraftTab = proto.m_hasCraftTab;
        station.m_canRepair = proto.m_canRepair;
        station.m_craftItemEffects = proto.m_craftItemEffects;
        station.m_craftItemDoneEffects = proto.m_craftItemDoneEffects;
        station.m_repairItemDoneEffects = proto.m_repairItemDoneEffects;
        station.m_roofCheckPoint = back.transform;
        BackBench bench = new BackBench(item);
        Stations.Register(station, bench, Role.Workbench);
        // crafting there goes on at the new station
        if (was is not null && ReferenceEquals(Access.CurrentStation(player), was)) Access.CurrentStation(player) = station;
        if (setUpWithCutter) cutter = Stonecutter.AddStation(back, bench);
    }

    // Tab with the backpack worn and no other station in use works at the backpack.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static class InventoryGui_Show
    {
        private static void Postfix(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            if (!station || !player || player.GetCurrentCraftingStation() || Item(player) != setUpFor
                || !station.CheckUsable(player, true)) return;
            Access.CurrentStation(player) = station;
            Access.UpdateCraftingPanel(__instance, false);
        }
    }

    // The bench model sits on the back bone, fitted to the back.
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetUtilityItem))]
    private static class VisEquipment_SetUtilityItem
    {
        private static void Postfix(VisEquipment __instance)
        {
            foreach (GameObject worn in Access.UtilityItemInstances(__instance) ?? new List<GameObject>())
            {
                Transform model = worn ? worn.transform.Find("bench") : null;
                if (model) Content.FitModel(model, Content.BackWidth, Content.BackPosition, Quaternion.identity);
            }
        }
    }
}
