/*
 * Checks crafting a stonecutter into a workbench pack. It goes into the worn pack first, then a
 * pack without one, and stops when none is left. A pack with a stonecutter can build stone pieces
 * while worn or set down, and it keeps the stonecutter through packing up and upgrading.
 */
using Xunit;

namespace CysaLia.WorkbenchPack;

public class StonecutterTests
{
    [Fact]
    public void Stonecutter_PacksIntoAPack_ThatBuildsStoneAroundItAndKeepsIt()
    {
        // The first craft has no materials. The second has Wood 10 and Iron 2, the stonecutter's
        // cost from the start log.
        string packed = World.Fresh("give ShackWorkbenchBackpack 1 1", "give ShackWorkbenchBackpack 1 2", "equip ShackWorkbenchBackpack 2",
            "walk piece_stonecutter", "use", "craft ShackBenchStonecutter", "give Wood 10", "give Iron 2", "craft ShackBenchStonecutter", "show");
        Assert.Contains("[Center] $msg_missingrequirement", packed);
        Assert.Contains("[Center] Stonecutter packed into the Workbench backpack", packed);
        // The worn level 2 pack takes the stonecutter and gains its weight of 10, from 30 to 40.
        // The other pack is untouched.
        Assert.Contains("inventory, weight 70:\n  Workbench backpack: weight 30, level 1, durability 100/100\n"
            + "  Workbench backpack: weight 40, level 2, durability 150/150, worn\nStation", packed);

        // the first without one next; then none is left
        string none = World.Play("give Wood 20", "give Iron 4", "craft ShackBenchStonecutter", "craft ShackBenchStonecutter", "show");
        Assert.Contains("[Center] You need a Workbench backpack without a stonecutter in your inventory", none);
        Assert.Contains("inventory, weight 102:\n  Workbench backpack: weight 40, level 1", none);

        // worn, then set down, stone pieces build around it
        string stone = World.Play("tab", "turn 180", "walk 3.5", "give Stone 24", "aim 19", "build stone_wall_1x1", "aim 21 3", "build stone_wall_1x1",
            "key U", "aim 3", "click", "aim 22 -3", "build stone_wall_1x1", "aim 24 -6", "build stone_wall_1x1", "show",
            "walk 1", "aim piece_shack_workbench_backpack", "use");
        // Of the four stone walls, some worn and some set down, two are built and two report a
        // missing station.
        Assert.Equal(2, stone.Split("Built stone_wall_1x1.").Length - 1);
        Assert.Equal(2, stone.Split("$msg_missingstation").Length - 1);
        // A set-down pack keeps its stonecutter and lists both stations.
        Assert.Contains("level 2, stations: Workbench + Stonecutter, models: scaled, stonecutter", stone);
        Assert.Contains("Crafting at: Workbench + Stonecutter (icons: piece_workbench, piece_stonecutter)", stone);

        // packed up and upgraded, it keeps it
        string kept = World.Play("tab", "altuse", "wait 1.5", "give Wood 5", "give Flint 10", "tab", "upgrade ShackWorkbenchBackpack", "show");
        // The level 1 pack, upgraded to level 2, keeps weight 40 and so its stonecutter. The worn
        // one shows one point of wear.
        Assert.Contains("  Workbench backpack: weight 40, level 2, durability 149/150, worn\n  Workbench backpack: weight 40, level 2, durability 150/150\n", kept);

        // a pack without one builds no stone
        Assert.Contains("$msg_missingstation", World.Fresh("give ShackWorkbenchBackpack", "equip ShackWorkbenchBackpack", "give Stone 6", "aim 21", "build stone_wall_1x1"));
    }
}
