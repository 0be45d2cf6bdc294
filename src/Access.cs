/*
 * Binds private fields and methods of game classes, looked up by name through Harmony's
 * AccessTools, to static delegates so other code can read or write those fields and call those
 * methods directly. Init fills every static field and must run before any of them is used; until
 * then each is null. A method lookup that finds nothing throws MissingMethodException during Init
 * instead of failing later at a call site.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

internal static class Access
{
    /// <summary>
    /// Matches the out parameters of the looked-up method, with the Player instance added as the
    /// first argument so the delegate can be invoked on any player.
    /// </summary>
    public delegate bool PieceRayTestFn(Player player, out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water);

    /// <summary>
    /// Each FieldRef returns a reference to the named private field of the object passed in, so
    /// assigning through it writes that field.
    /// </summary>
    public static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem;
    public static AccessTools.FieldRef<Player, CraftingStation> CurrentStation;
    public static AccessTools.FieldRef<CraftingStation, System.Collections.Generic.List<StationExtension>> AttachedExtensions;
    public static AccessTools.FieldRef<CraftingStation, float> BuildRange;
    public static AccessTools.FieldRef<CraftingStation, CircleProjector> AreaMarkerCircle;
    public static AccessTools.FieldRef<VisEquipment, System.Collections.Generic.List<GameObject>> UtilityItemInstances;

    public static PieceRayTestFn PieceRayTest;
    public static Func<Player, bool> TakeInput;

    public static Action<InventoryGui, bool> UpdateCraftingPanel;
    public static AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe;
    public static AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem;
    public static Action<Inventory> UpdateTotalWeight;
    public static AccessTools.FieldRef<Character, ZSyncAnimation> Zanim;

    public static void Init()
    {
        UtilityItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        CurrentStation = AccessTools.FieldRefAccess<Player, CraftingStation>("m_currentStation");
        AttachedExtensions = AccessTools.FieldRefAccess<CraftingStation, System.Collections.Generic.List<StationExtension>>("m_attachedExtensions");
        BuildRange = AccessTools.FieldRefAccess<CraftingStation, float>("m_buildRange");
        AreaMarkerCircle = AccessTools.FieldRefAccess<CraftingStation, CircleProjector>("m_areaMarkerCircle");
        UtilityItemInstances = AccessTools.FieldRefAccess<VisEquipment, System.Collections.Generic.List<GameObject>>("m_utilityItemInstances");

        // The parameter types leave out the Player instance, and the out parameters are given as
        // by-ref types; if any were given as a plain type, the overload lookup would fail.
        PieceRayTest = Method<PieceRayTestFn>(typeof(Player), "PieceRayTest", typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Piece).MakeByRefType(), typeof(Heightmap).MakeByRefType(), typeof(Collider).MakeByRefType(), typeof(bool));
        TakeInput = Method<Func<Player, bool>>(typeof(Player), "TakeInput");

        UpdateCraftingPanel = Method<Action<InventoryGui, bool>>(typeof(InventoryGui), "UpdateCraftingPanel", typeof(bool));
        CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        CraftUpgradeItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
        UpdateTotalWeight = Method<Action<Inventory>>(typeof(Inventory), "UpdateTotalWeight");
        Zanim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    }

    private static T Method<T>(Type type, string name, params Type[] parameters) where T : Delegate
    {
        // A failed lookup becomes an exception naming the type and method, rather than a null
        // delegate stored for later.
        var methodInfo = AccessTools.Method(type, name, parameters) ?? throw new MissingMethodException(type.Name, name);
        return AccessTools.MethodDelegate<T>(methodInfo);
    }
}
