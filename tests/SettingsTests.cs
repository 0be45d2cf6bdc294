/*
 * Checks the settings file. An old file without a settings version is updated once, when the
 * example runs as its own process. A cost with nothing usable falls back to ten Wood, and changed
 * settings apply at once to packs already held.
 */
using System.IO;
using Xunit;

namespace CysaLia.WorkbenchPack;

public class SettingsTests
{
    [Fact]
    public void OldFile_MovesALoneGAndTheOldDefaults_Once()
    {
        // A folder of its own keeps this file apart from the shared run's config.
        string dir = Path.Combine(World.ConfigDir, "old"), file = Path.Combine(dir, "cysalia.workbenchpack.cfg");
        Directory.CreateDirectory(dir);
        // This file has no Settings version line, so it counts as old. It has a lone G key and the
        // earlier defaults of weight 50 and 25% slower.
        File.WriteAllText(file, "[0 - This PC]\nSet down key = G\n[1 - General]\nWeight = 50\nSlower while carried = 25\n");
        // A separate process reads the file at its own start.
        string log = World.RunExample(dir, "show\n");
        Assert.Contains("Set down key moved from G", log);
        Assert.Contains("ready (weight 30, 15% slower while carried)", log);
        string moved = File.ReadAllText(file);
        foreach (string line in new[] { "Set down key = U", "Weight = 30", "Slower while carried = 15", "Settings version = 2" })
            Assert.Contains(line, moved);

        // moved once: the old values chosen again stay, and so does G with a modifier
        File.WriteAllText(file, moved.Replace("Weight = 30", "Weight = 50").Replace("Set down key = U", "Set down key = G + LeftControl"));
        Assert.Contains("ready (weight 50, 15% slower while carried)", World.RunExample(dir, ""));
        Assert.Contains("Set down key = G + LeftControl", File.ReadAllText(file));
    }

    [Fact]
    public void CraftCostWithNothingUsable_CostsTenWood()
    {
        // Every entry is unusable: one has no count, one a count that is not a number, one a
        // negative count and one an unknown item. The cost falls back to Wood 10.
        string shown = World.Fresh("set Craft cost = Wood, Stone:x, Flint:-2, Nope:1", "walk piece_workbench", "use", "give Wood 10",
            "craft ShackWorkbenchBackpack", "show");
        Assert.Contains("there is no item called 'Nope'", shown);
        Assert.Contains("inventory, weight 30:\n  Workbench backpack: weight 30, level 1", shown);
    }

    [Fact]
    public void ChangedSetting_AppliesAtOnce()
    {
        // Weight 42 reaches the pack already in the bag. The unknown item is dropped from the
        // cost, leaving Wood 3.
        string shown = World.Fresh("give ShackWorkbenchBackpack", "set Weight = 42", "set Craft cost = Wood:3, Nope:2", "show",
            "walk piece_workbench", "use", "give Wood 3", "craft ShackWorkbenchBackpack", "show");
        Assert.Contains("Workbench backpack: weight 42, level 1", shown);
        Assert.Contains("Workbench backpack craft cost: there is no item called 'Nope'.", shown);
        // Only the text after the last inventory listing is checked: the 3 Wood are used up, and
        // both packs weigh 42.
        Assert.DoesNotContain("Wood x", shown[shown.LastIndexOf("inventory")..]);
        Assert.Equal(2, shown[shown.LastIndexOf("inventory")..].Split("Workbench backpack: weight 42").Length - 1);
    }
}
