/*
 * Maps CraftingStation components to the backpack state (IBench) and the role they serve, filled
 * by Register and emptied by Unregister. Harmony prefixes on CraftingStation look up each
 * instance; unknown stations return true and run the game's code, while registered ones get level,
 * build range, usability and hover text from the bench. TryGet hides cutter entries, so only
 * workbench and forge packs count as the player's current bench, while TryGetAny includes them for
 * level, range and usability. Alt-using a placed pack starts packing it up instead of opening the
 * station.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// Crafting stations that belong to a backpack: their level, range, usability
/// and hover texts come from the backpack's state.
/// </summary>
internal static class Stations
{
  private struct Entry
  {
    public IBench Bench;
    public Role Role;
  }

  private static readonly Dictionary<CraftingStation, Entry> benches = new Dictionary<CraftingStation, Entry>();

  #region API
  public static void Register(CraftingStation station, IBench bench, Role role = Role.Workbench)
  {
    // Registering a station again replaces its entry.
    benches[station] = new Entry { Bench = bench, Role = role };
  }

  public static void Unregister(CraftingStation station)
  {
    if (station != null) benches.Remove(station);
  }

  public static bool TryGet(CraftingStation station, out IBench bench)
  {
    bench = null;
    // Cutter entries read as absent here, so hover and interact on a fitted stonecutter fall back
    // to the game's own behaviour.
    if (station == null || !benches.TryGetValue(station, out var e) || e.Role == Role.Cutter) return false;
    bench = e.Bench;
    return true;
  }

  // Every recognised station, including the stonecutter.
  private static bool TryGetAny(CraftingStation station, out Entry entry)
  {
    entry = default;
    return station != null && benches.TryGetValue(station, out entry);
  }

  /// <summary>
  /// With BuildRadius 20 and BuildRadiusPerLevel 5, level 3 gives 20 + 2 × 5 = 30; the level is
  /// clamped to 1..MaxLevel first.
  /// </summary>
  public static float Radius(int level) =>
      Settings.BuildRadius.Value + (Mathf.Clamp(level, 1, Content.MaxLevel) - 1) * Settings.BuildRadiusPerLevel.Value;

  private static float ForgeRadius(int level)
  {
    // Without the game's forge prototype, a flat 20 is used.
    if (!Content.Forge) return 20f;
    return Content.Forge.m_rangeBuild + (Mathf.Clamp(level, 1, Content.ForgeMaxLevel) - 1) * Content.Forge.m_extraRangePerLevel;
  }

  /// <summary>The crafting station the player is currently inside, if ours.</summary>
  public static IBench Current(Player player)
  {
    if (!player) return null;
    var station = player.GetCurrentCraftingStation();
    return TryGet(station, out var bench) ? bench : null;
  }
  #endregion

  #region Station protocol
  // The engine asks the station instance for its level and its stations. We
  // serve answers from the backpack state instead, skipping the original.

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetLevel))]
  private static class CraftingStation_GetLevel
  {
    private static bool Prefix(CraftingStation __instance, ref int __result)
    {
      if (!TryGetAny(__instance, out var rec)) return true;
      // A fitted stonecutter is always level 1; other roles follow the pack's level.
      __result = rec.Role == Role.Cutter ? 1 : rec.Bench.Level;
      return false;
    }
  }

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtensions))]
  private static class CraftingStation_GetExtensions
  {
    private static bool Prefix(CraftingStation __instance, ref List<StationExtension> __result)
    {
      if (!TryGetAny(__instance, out var rec)) return true;

      var bench = rec.Bench;
      var extensions = Access.AttachedExtensions(__instance);
      // The attached list is emptied, so a registered station always reports no extensions.
      extensions.Clear();

      // The range is 0 when the pack is broken, or when it is worn and BuildWhileWorn is off; a
      // cutter reaches CutterRadius only while fitted; a forge uses the game forge's range per
      // level.
      var range = bench.Broken || (bench.Worn && !Settings.BuildWhileWorn.Value) ? 0f
          : rec.Role == Role.Cutter ? (bench.HasCutter ? Settings.CutterRadius.Value : 0f)
          : rec.Role == Role.Forge ? Stations.ForgeRadius(bench.Level)
          : Stations.Radius(bench.Level);
      // The range, marker circle and effect collider are recomputed on every call, so setting and
      // state changes apply without re-registering.
      Access.BuildRange(__instance) = range;

      var circle = Access.AreaMarkerCircle(__instance);
      if (circle) circle.m_radius = range;
      switch (__instance.m_effectAreaCollider)
      {
        case SphereCollider sphere: sphere.radius = range; break;
        case CapsuleCollider capsule: capsule.radius = range; break;
      }
      __result = extensions;
      return false; // skip the original
    }
  }

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
  private static class CraftingStation_CheckUsable
  {
    private static bool Prefix(CraftingStation __instance, Player player, bool showMessage, ref bool __result)
    {
      if (!TryGetAny(__instance, out var rec)) return true;
      // The roof rule is copied from the setting before the broken test, so it follows setting
      // changes on every check.
      __instance.m_craftRequireRoof = Settings.NeedsRoof.Value;
      // An intact pack goes on to the game's own usability checks.
      if (!rec.Bench.Broken) return true;
      // A worn broken pack gets one message, and a placed one gets the forge or workbench variant.
      if (showMessage && player) player.Message(MessageHud.MessageType.Center,
          rec.Bench.Worn ? "$shack_benchpack_broken" : rec.Role == Role.Forge ? "$shack_forgepack_brokenplaced" : "$shack_benchpack_brokenplaced");
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverName))]
  private static class CraftingStation_GetHoverName
  {
    private static bool Prefix(CraftingStation __instance, ref string __result)
    {
      // Only placed packs are renamed; worn packs keep the station's own name.
      if (!TryGet(__instance, out var bench) || bench.Worn || bench is not PlacedBench placed) return true;
      __result = Localization.instance.Localize(placed.Token);
      return false;
    }
  }

  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
  private static class CraftingStation_GetHoverText
  {
    private static bool Prefix(CraftingStation __instance, ref string __result)
    {
      // The game's text is kept when there is no local player or the player is out of use
      // distance.
      if (!TryGet(__instance, out var bench) || bench.Worn || bench is not PlacedBench placed
       || !Player.m_localPlayer || !__instance.InUseDistance(Player.m_localPlayer)) return true;
      string extra = bench.HasCutter && Content.StonecutterPiece ? ", " + Content.StonecutterPiece.m_name : "";
      // An intact pack shows durability as, for example, "57/200" against its level's maximum.
      string durability = bench.Broken ? "<color=red>$shack_benchpack_brokenword</color>"
          : string.Format("{0:0}/{1:0}", placed.Durability, Content.MaxDurability(bench.Level, placed.IsForge));
      string what = placed.IsForge ? "$shack_forgepack_level" : "$shack_benchpack_level";
      __result = Localization.instance.Localize(string.Format("{0} ({1} {2}{3})", placed.Token, what, bench.Level, extra)
          + "\n$item_durability: " + durability
          + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"
          + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $shack_benchpack_packup");
      return false;
    }
  }
  #endregion

  #region Packing up
  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
  private static class CraftingStation_Interact
  {
    private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
    {
      // Only alt-use on a placed workbench or forge pack is taken over; plain use opens the
      // station as usual.
      if (!alt || !TryGet(__instance, out var bench) || bench is not PlacedBench placed) return true;
      // Repeats are ignored, so holding the keys starts packing only once.
      if (!repeat && user == Player.m_localPlayer) PackingUp.Start(Player.m_localPlayer, placed);
      // Skipping the original with a false result keeps the station from opening while packing up.
      __result = false;
      return false;
    }
  }
  #endregion
}
