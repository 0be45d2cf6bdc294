/*
 * Checks that a worn workbench pack serves as a workbench at its level. It crafts, wears with use,
 * and allows building within reach unless Build while worn is off. It stops serving once broken or
 * taken off.
 */
using System.Linq;
using Xunit;

namespace CysaLia.WorkbenchPack;

public class WornTests
{
    [Fact]
    public void WornPack_IsAWorkbenchAtItsLevelOnYourBack()
    {
        // The level 2 pack is the station for a craft and then a repair. Two walls test its reach.
        string worn = World.Fresh("give ShackWorkbenchBackpack 1 2", "equip ShackWorkbenchBackpack", "show", "tab",
            "give Wood 14", "give DeerHide 2", "craft ShackWorkbenchBackpack", "repair", "tab", "show",
            "aim 21", "build wood_wall", "aim 30 6", "build wood_wall");
        Assert.Contains("On the back: attach_Spine2 on the Spine2 bone, 1 model(s)", worn);
        Assert.Contains("Crafting at: Workbench (icons: piece_workbench)", worn);
        // the craft wore it; the repair there does not mend it
        Assert.Contains("$msg_nothingtorepair", worn);
        // One craft at Wear per use 1 leaves 150 − 1 = 149.
        Assert.Contains("Workbench backpack: weight 30, level 2, durability 149/150, worn", worn);
        // Only one of the two walls lies within the level 2 reach.
        Assert.Single(worn.Split('\n'), l => l.StartsWith("Built wood_wall"));
        Assert.Contains("$msg_missingstation", worn);

        // With Build while worn off, even a near wall is refused.
        string off = World.Play("set Build while worn = false", "aim 21 -4", "build wood_wall");
        Assert.Contains("$msg_missingstation", off);
        Assert.DoesNotContain("Built", off);

        // One craft at Wear per use 1000 breaks the pack. After that, building and the set-down
        // ghost are both refused.
        string broken = World.Play("set Build while worn = true", "set Wear per use = 1000", "give Wood 10", "give DeerHide 2", "tab", "craft ShackWorkbenchBackpack",
            "tab", "tab", "aim 21 4", "build wood_wall", "tab", "key U", "aim 3");
        Assert.Contains("[Center] The Workbench backpack is broken: repair it at a workbench\nCrafting at: Crafting (icons: )\nRecipes: \n", broken);
        Assert.DoesNotContain("Built", broken);
        Assert.DoesNotContain("Ghost", broken);
        // The broken message appears twice in this output.
        Assert.Equal(2, broken.Split("The Workbench backpack is broken").Length - 1);
    }

    [Fact]
    public void TakingThePackOff_TakesItsStationAway()
    {
        // Equipping a second time takes the pack off, so no station and no building remain.
        string off = World.Fresh("give ShackWorkbenchBackpack", "equip ShackWorkbenchBackpack", "equip ShackWorkbenchBackpack", "tab", "tab",
            "give Wood 2", "aim 21", "build wood_wall");
        Assert.Contains("Crafting at: Crafting (icons: )", off);
        Assert.Contains("$msg_missingstation", off);
    }
}
