/*
 * Checks that each pack in the bag lowers walking, running and swimming speed by its own
 * percentage. The percentages add up across packs.
 */
using Xunit;

namespace CysaLia.WorkbenchPack;

public class SlowerTests
{
    [Fact]
    public void PacksInTheInventory_SlowWalkingRunningAndSwimming()
    {
        string shown = World.Fresh("show", "give ShackWorkbenchBackpack", "equip ShackWorkbenchBackpack", "show", "give ShackForgeBackpack", "show",
            "set Forge slower while carried = 20", "show", "drop ShackWorkbenchBackpack", "drop ShackForgeBackpack", "show");
        // One pack gives 100 − 15 = 85%, two give 70%, and the forge at 20 gives 100 − 15 − 20 =
        // 65%. Both dropped gives 100% again.
        string[] speeds = { "100%", "85%", "70%", "65%", "100%" };
        string[] lines = shown.Split("Speed: ");
        // Splitting leaves the text before the first "Speed: " as an extra piece, so there are
        // five speed lines plus one.
        Assert.Equal(speeds.Length + 1, lines.Length);
        for (int i = 0; i < speeds.Length; i++)
            Assert.StartsWith($"walk {speeds[i]}, run {speeds[i]}, swim {speeds[i]}\n", lines[i + 1]);
    }
}
