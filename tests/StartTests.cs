/*
 * Checks what starting the shared game logged. It covers the items and pieces added, errors for
 * unknown names, and a config file holding every setting at its default.
 */
using System.IO;
using Xunit;

namespace CysaLia.WorkbenchPack;

public class StartTests
{
    [Fact]
    public void Start_AddsTheContentAndWritesEverySetting()
    {
        // The start log was taken once, when World first started the host, before any test played.
        Assert.Contains("Workbench backpack added (back bone Spine2", World.StartLog);
        Assert.Contains("Backpack stonecutter added (cost Wood 10, Iron 2", World.StartLog);
        Assert.Contains("Forge backpack added (cost Stone 4, Coal 4, Wood 10, Copper 6", World.StartLog);
        Assert.Contains("ZenteRa 1.2.0 ready (weight 30, 15% slower while carried).", World.StartLog);
        Assert.Contains("Workbench backpack: weight 30, level 1, durability 100/100", World.Fresh("give ShackWorkbenchBackpack", "show"));
        // An unknown item name fails with a message instead of giving anything.
        Assert.Contains("Can't do that: The game has no item called Wod.", World.Play("give Wod"));
        Assert.Contains("Can't do that: The game has no piece called Wood.", World.Play("build Wood"));
        // Every setting is written with its default, including an empty Forge craft cost.
        string file = File.ReadAllText(World.ConfigFile);
        foreach (string line in new[] { "Set down key = U", "Wear after packing up = True", "Weight = 30", "Slower while carried = 15",
            "Needs a roof = False", "Only the owner can pack up = True", "Craft cost = Wood:10, DeerHide:2", "Build while worn = True",
            "Build radius = 20", "Build radius per level = 4", "Durability = 100", "Durability per level = 50", "Wear per use = 1",
            "Repair needs its level = True", "Stonecutter weight = 10", "Stonecutter build radius = 20", "Forge weight = 30",
            "Forge slower while carried = 15", "Forge craft cost = \n", "Settings version = 2" })
            Assert.Contains(line, file);
    }
}
