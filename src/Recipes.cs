/*
 * Rebuild rewrites the recipe resources for the workbench backpack, for the forge backpack when
 * its build piece exists, and for the stonecutter fitting, and it logs any exception instead of
 * throwing. For each pack, RebuildPack merges a level-1 bill with each station upgrade's materials
 * at levels 2 and up into one amount array per material. It stores those arrays in the shared
 * amounts dictionary, keyed by the new Requirement objects. The GetAmount prefix then answers
 * per-level costs from that dictionary, so Rebuild must run once ObjectDB exists, and again
 * whenever the cost settings change.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// The backpacks' recipes. Level 1 costs the configured bill; each higher
/// level costs the materials of the matching station upgrade.
/// </summary>
internal static class Recipes
{
  // Per requirement: the amount at each quality level.
  private static readonly Dictionary<Piece.Requirement, int[]> amounts = new Dictionary<Piece.Requirement, int[]>();

  #region Amounts per level
  /// <summary>
  /// Only requirements built by RebuildPack are keys, so the prefix lets every other requirement
  /// fall through to the game's GetAmount.
  /// </summary>
  [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
  private static class Requirement_GetAmount
  {
    private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
    {
      // The overwhelming majority of GetAmount calls in a session are not ours;
      // keep the common case to a dictionary count test.
      if (amounts.Count == 0 || !amounts.TryGetValue(__instance, out var cost)) return true;
      // Each array has maxLevel + 1 slots, and slot 0 is never filled; with maxLevel 3 the length
      // is 4, so level 3 reads cost[3], while level 0 or 4 costs 0.
      __result = qualityLevel >= 1 && qualityLevel < cost.Length ? cost[qualityLevel] : 0;
      return false;
    }
  }
  #endregion

  public static void Rebuild()
  {
    try
    {
      // Returning before Clear leaves the previous tables in place when there are no recipes to
      // rewrite.
      if (!ObjectDB.instance) return;
      // Clearing first drops entries keyed by Requirement objects from an earlier rebuild, which
      // the rewritten recipes no longer hold.
      amounts.Clear();
      RebuildPack(Content.ItemName, ParseCost(Settings.CraftCost.Value), Content.Upgrades, Content.MaxLevel, "Workbench");
      if (Content.ForgeBuildPiece)
      {
        var fCost = ParseCost(Settings.ForgeCraftCost.Value).ToList();
        // An empty or unparseable forge cost falls back to the forge build piece's own resources,
        // skipping entries with no item or a non-positive amount.
        if (fCost.Count == 0) fCost = Content.ForgeBuildPiece.m_resources.Where(r => r.m_resItem && r.m_amount > 0)
            .Select(r => new KeyValuePair<string, int>(r.m_resItem.name, r.m_amount)).ToList();
        RebuildPack(Content.ForgeItemName, fCost, Content.ForgeUpgrades, Content.ForgeMaxLevel, "Forge");
      }
      RebuildCutter();
    }
    catch (System.Exception e)
    {
      Plugin.Log.LogError("Could not set up the backpack's recipe: " + e);
    }
  }

  private static void RebuildPack(
      string itemName, IEnumerable<KeyValuePair<string, int>> baseCost, string[] upgrades, int maxLevel, string what)
  {
    var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_item && r.m_item.name == itemName);
    if (!recipe) return;

    // Merge into per-material cost tables, one amount per level.
    var table = new Dictionary<ItemDrop, int[]>();
    var order = new List<ItemDrop>();
    // An unknown name is logged and yields null, which Add then ignores.
    ItemDrop MaterialFor(string key)
    {
      var prefab = ObjectDB.instance.GetItemPrefab(key)?.GetComponent<ItemDrop>();
      if (!prefab) Plugin.Log.LogWarning(what + " backpack craft cost: there is no item called '" + key + "'.");
      return prefab;
    }
    void Add(ItemDrop material, int level, int amount)
    {
      if (!material || amount <= 0) return;
      // A material's first sighting creates its array and fixes its position, so resources keep
      // first-seen order: base bill first, then new upgrade materials.
      if (!table.TryGetValue(material, out var levels)) { table[material] = levels = new int[maxLevel + 1]; order.Add(material); }
      // Amounts add up, so a material named twice in the bill is charged once at the summed
      // amount.
      levels[level] += amount;
    }
    foreach (var part in baseCost) Add(MaterialFor(part.Key), 1, part.Value);
    // If no base material resolved, level 1 costs 10 Wood so the recipe is never empty.
    if (order.Count == 0) Add(ObjectDB.instance.GetItemPrefab("Wood")?.GetComponent<ItemDrop>(), 1, 10);

    // Upgrade index 0 prices level 2, index 1 prices level 3, and so on; with maxLevel 3 only the
    // first two upgrades are read.
    for (var index = 0; index < upgrades.Length && index + 2 <= maxLevel; ++index)
    {
      var up = ZNetScene.instance ? ZNetScene.instance.GetPrefab(upgrades[index]) : null;
      up = up ? up : PrefabManager.Instance.GetPrefab(upgrades[index]);
      var piece = up ? up.GetComponent<Piece>() : null;
      if (!piece)
      {
        Plugin.Log.LogWarning(string.Format("{0} upgrade {1} is missing; level {2} costs nothing.", what, upgrades[index], index + 2));
        continue;
      }
      // A material that appears only in upgrades gets 0 at level 1.
      foreach (var part in piece.m_resources) Add(part.m_resItem, index + 2, part.m_amount);
    }

    recipe.m_resources = order.Select(material =>
    {
      var levels = table[material];
      // m_amount holds the level-1 cost and m_amountPerLevel stays 0; every other level comes from
      // the GetAmount prefix.
      var req = new Piece.Requirement { m_resItem = material, m_amount = levels[1],
                m_amountPerLevel = 0, m_recover = true };
      amounts[req] = levels;
      return req;
    }).ToArray();
    recipe.m_minStationLevel = 1;
  }

  #region Stonecutter
  private static bool loggedCutter;

  private static void RebuildCutter()
  {
    var recipe = ObjectDB.instance.m_recipes
        .FirstOrDefault(r => r && r.m_item && r.m_item.name == Content.CutterItemName);
    var prefab = Content.ItemPrefab ? Content.ItemPrefab.GetComponent<ItemDrop>() : null;
    if (!recipe || !prefab || !Content.StonecutterPiece) return;

    // The backpack itself is listed so the recipe requires owning one; Install in Stonecutter
    // leaves it out when consuming resources.
    var req = new List<Piece.Requirement> {
      new Piece.Requirement { m_resItem = prefab, m_amount = 1, m_amountPerLevel = 0, m_recover = false },
    };
    req.AddRange(Content.StonecutterPiece.m_resources.Where(r => r.m_resItem && r.m_amount > 0)
        .Select(r => new Piece.Requirement { m_resItem = r.m_resItem, m_amount = r.m_amount, m_amountPerLevel = 0, m_recover = true }));
    recipe.m_resources = req.ToArray();
    recipe.m_amount = 1;
    recipe.m_minStationLevel = 1;
    recipe.m_craftingStation = Content.Stonecutter;
    // The list of the stonecutter's other recipes is logged once per session, however often
    // Rebuild runs.
    if (!loggedCutter)
    {
      loggedCutter = true;
      var others = ObjectDB.instance.m_recipes
          .Where(r => r && r != recipe && r.m_item && r.m_craftingStation && r.m_craftingStation.m_name == Content.Stonecutter.m_name)
          .Select(r => r.m_item.name).ToArray();
      Plugin.Log.LogInfo("Backpack stonecutter recipe ready; the stonecutter's other recipes: "
          + (others.Length > 0 ? string.Join(", ", others) : "none") + ".");
    }
  }
  #endregion

  /// <summary>
  /// "Wood:10, Stone:5" yields (Wood, 10) and (Stone, 5); parts without exactly one colon, with a
  /// non-integer or non-positive amount, or with a blank name are silently skipped, and null yields
  /// nothing.
  /// </summary>
  public static IEnumerable<KeyValuePair<string, int>> ParseCost(string text)
  {
    foreach (var part in (text ?? "").Split(','))
    {
      var kv = part.Split(':');
      if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var amount) && amount > 0 && kv[0].Trim().Length > 0)
        yield return new KeyValuePair<string, int>(kv[0].Trim(), amount);
    }
  }
}
