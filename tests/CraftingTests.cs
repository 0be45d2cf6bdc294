/*
 * Checks crafting and upgrading the workbench and forge packs by driving the shared game through
 * World.Fresh and World.Play and matching the text the game printed. BuildAndUpgrade is the shared
 * path for both packs. For each cost it gives those items and builds one extension at the next
 * spot. It then opens the station and gives each cost again for one upgrade. The pack's shown
 * level and durability go up by one step per extension built.
 */
using System.Linq;
using Xunit;

namespace CysaLia.WorkbenchPack;

public class CraftingTests
{
    /// <summary>
    /// Four costs, one per upgrade, so a bench pack goes from level 1 to level 5.
    /// </summary>
    private static readonly string[] BenchUpgrades = { "Wood:5,Flint:10", "Wood:10,Flint:10,LeatherScraps:10,DeerHide:2", "FineWood:10,Bronze:2", "FineWood:10,Iron:4" };
    /// <summary>
    /// Six costs, one per upgrade, so a forge pack goes from level 1 to level 7.
    /// </summary>
    private static readonly string[] ForgeUpgrades = { "FineWood:10,Copper:10", "Wood:15,Copper:5", "Wood:5,Bronze:5",
        "Wood:15,Bronze:2,Flint:10", "Wood:5,Bronze:5,DeerHide:5", "Wood:10,Iron:10" };
    /// <summary>
    /// Aim targets, taken by index, one per extension, so a cost array may have at most six
    /// entries.
    /// </summary>
    private static readonly string[] Spots = { "1 2", "1 -2", "0.5 3", "0.5 -3", "2 1", "2 -1" };

    /// <summary>
    /// Turns a cost into give actions, for example "Wood:5,Flint:10" becomes "give Wood 5" and
    /// "give Flint 10".
    /// </summary>
    private static string[] Give(string cost) => cost.Split(',').Select(c => "give " + c.Replace(':', ' ')).ToArray();

    // Builds the station's extensions beside it, then upgrades the pack once for each, paying exactly what each costs.
    private static string BuildAndUpgrade(string station, string extension, string[] costs, string pack)
    {
        // For cost i, the items are given just before building extension i + 1 at Spots[i], for
        // example piece_workbench_ext1 at "1 2".
        World.Play(costs.SelectMany((c, i) => Give(c).Concat(new[] { "aim " + Spots[i], $"build {extension}{i + 1}" })).ToArray());
        // The station is used only after every extension stands, so the upgrade panel opens at the
        // finished station.
        World.Play("aim " + station, "use");
        // Each upgrade ends with a show, and the outputs are joined in order, so the result holds
        // one inventory listing per level reached.
        return string.Concat(costs.Select(c => World.Play(Give(c).Concat(new[] { "upgrade " + pack, "show" }).ToArray())));
    }

    [Fact]
    public void WorkbenchPack_CraftsAtAWorkbench_AndUpgradesToFiveForWhatItsExtensionsCost()
    {
        // The first craft has no materials. The second has exactly the default Craft cost of Wood
        // 10 and DeerHide 2.
        string craft = World.Fresh("walk piece_workbench", "use", "craft ShackWorkbenchBackpack", "give Wood 10", "give DeerHide 2",
            "craft ShackWorkbenchBackpack", "show");
        Assert.Contains("$msg_missingrequirement", craft);
        // An inventory weight of 30 equals the pack alone, so the materials were used up.
        Assert.Contains("inventory, weight 30:\n  Workbench backpack: weight 30, level 1, durability 100/100\nStation", craft);

        string upgrades = BuildAndUpgrade("piece_workbench", "piece_workbench_ext", BenchUpgrades, "ShackWorkbenchBackpack");
        // Durability is 100 plus 50 per level above 1, for example level 3 gives 100 + 2 × 50 =
        // 200.
        foreach ((int level, int durability) in new[] { (2, 150), (3, 200), (4, 250), (5, 300) })
            Assert.Contains($"inventory, weight 30:\n  Workbench backpack: weight 30, level {level}, durability {durability}/{durability}\nStation", upgrades);
        // Past level 5 the panel offers no upgrade, however much Wood is given.
        Assert.Contains("The panel has no ShackWorkbenchBackpack to upgrade", World.Play("give Wood 50", "upgrade ShackWorkbenchBackpack"));
    }

    [Fact]
    public void ForgePack_CraftsAtAForgeForItsBuildCost_AndUpgradesToSeven()
    {
        // The items given match the forge's build cost from the start log, since Forge craft cost
        // defaults to empty. The weight is changed after crafting to show it applies to a pack
        // already made.
        string craft = World.Fresh(new[] { "walk forge", "use" }.Concat(Give("Stone:4,Coal:4,Wood:10,Copper:6"))
            .Concat(new[] { "craft ShackForgeBackpack", "set Forge weight = 25", "show" }).ToArray());
        Assert.Contains("inventory, weight 30:\n  Forge backpack: weight 25, level 1, durability 100/100\nStation", craft);

        string upgrades = BuildAndUpgrade("forge", "forge_ext", ForgeUpgrades, "ShackForgeBackpack");
        // Six upgrades give level 7 and 100 + 6 × 50 = 400 durability, and the forge station
        // reports the same level.
        Assert.Contains("Forge backpack: weight 25, level 7, durability 400/400\nStation: Forge, level 7", upgrades);

        // A non-empty Forge craft cost replaces the build cost, so 2 Coal alone crafts a new level
        // 1 pack beside the level 7 one.
        string cost = World.Play("set Forge craft cost = Coal:2", "give Coal 2", "use", "craft ShackForgeBackpack", "show");
        Assert.Contains("  Forge backpack: weight 25, level 7, durability 400/400\n  Forge backpack: weight 25, level 1, durability 100/100\nStation", cost);
    }

    [Fact]
    public void EachPack_HasItsOwnDurabilityAndTooltip()
    {
        string shown = World.Fresh("give ShackWorkbenchBackpack", "give ShackWorkbenchBackpack 1 3", "give ShackForgeBackpack 1 2", "show",
            "tooltip ShackWorkbenchBackpack 3", "tooltip ShackForgeBackpack", "set Durability per level = 100", "set Build radius per level = 5",
            "set Repair needs its level = false", "set Slower while carried = 0", "show", "tooltip ShackWorkbenchBackpack 3");
        Assert.Contains("  Workbench backpack: weight 30, level 1, durability 100/100\n  Workbench backpack: weight 30, level 3, durability 200/200\n"
            + "  Forge backpack: weight 30, level 2, durability 150/150\n", shown);
        Assert.Contains("Bench level: 3\nPacked upgrades: Chopping block, Tanning rack\nMovement while carried: -15%\nBuild radius: 28 m\n"
            + "Repairs at bench level: 3 or higher, not at itself", shown);
        Assert.Contains("Forge level: 2\nPacked upgrades: Forge cooler\nMovement while carried: -15%\nRepairs at forge level: 2 or higher", shown);
        // a pack keeps the durability it has; its maximum follows the settings
        Assert.Contains("  Workbench backpack: weight 30, level 3, durability 200/300\n", shown);
        Assert.EndsWith("Packed upgrades: Chopping block, Tanning rack\nBuild radius: 30 m\n", shown);
    }

    [Fact]
    public void UseWearsThePack_AndItRepairsOnlyAtAStationOfItsLevel()
    {
        string crafted = World.Fresh("give ShackWorkbenchBackpack 1 2", "equip ShackWorkbenchBackpack", "set Wear per use = 5",
            "give Wood 10", "give DeerHide 2", "tab", "craft ShackWorkbenchBackpack", "tab", "show");
        Assert.Contains("Workbench backpack: weight 30, level 2, durability 145/150, worn", crafted);

        // at another pack, worn, of a higher level: repaired, and that pack wears
        string repaired = World.Play("give ShackWorkbenchBackpack 1 3", "equip ShackWorkbenchBackpack 3", "tab", "repair", "tab", "show");
        Assert.Contains("$msg_repaired Workbench backpack", repaired);
        Assert.Contains("level 2, durability 150/150\n", repaired);
        Assert.Contains("level 3, durability 195/200, worn", repaired);

        // at the level 1 workbench: only once the level rule is off
        string vanilla = World.Play("walk piece_workbench", "use", "repair", "set Repair needs its level = false", "repair", "show");
        Assert.Contains("$msg_nothingtorepair\n", vanilla);
        Assert.Contains("level 3, durability 200/200, worn", vanilla);
    }
}
