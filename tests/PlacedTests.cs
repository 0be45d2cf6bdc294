/*
 * Checks setting a pack down from the bag. It covers the ghost preview, its keys and turning, and
 * placing beside another pack. It also covers the placed pack as a station, packing it up again,
 * and who may pack it up or remove it. Each test starts from World.Fresh, where the player is
 * Ragnar and not an admin. Later World.Play calls carry on from the state the earlier ones left.
 */
using Xunit;

namespace CysaLia.WorkbenchPack;

public class PlacedTests
{
    [Fact]
    public void SetDown_ShowsTheGhost_TurnsAndPlacesIt_OrSaysWhyNot()
    {
        // The default key is plain U, so LeftAlt+U does not open the ghost.
        Assert.DoesNotContain("Ghost", World.Fresh("give ShackWorkbenchBackpack 1 3", "equip ShackWorkbenchBackpack", "key LeftAlt+U", "aim 3"));
        string blocked = World.Play("key U", "aim 0", "click");
        // The ghost reports it can't go there, and clicking shows the blocked message instead of
        // placing.
        Assert.Contains("Ghost: Workbench backpack at (0, 0, 0), facing 0°, can't go there\n[Center] $msg_blocked\n", blocked);
        // A right click cancels the ghost, and aiming again does not bring it back.
        Assert.DoesNotContain("Ghost", World.Play("rclick", "aim 3"));
        // on the face of a wall
        Assert.Contains("[Center] Too steep to set it down", World.Play("give Wood 2", "aim 6", "build wood_wall", "key U", "aim 9", "click"));

        // One scroll step turns the ghost by 22.5°.
        string placed = World.Play("aim 3", "scroll 1", "click", "show");
        Assert.Contains("Ghost: Workbench backpack at (0, 0, 3), facing 22.5°\n", placed);
        // After placing, the bag is empty and no station is active, because the pack left the
        // inventory.
        Assert.Contains("inventory, weight 0:\nStation: none", placed);
        Assert.Contains("Placed: Workbench backpack at (0, 0, 3), facing 22.5°, level 3, stations: Workbench, models: scaled\n", placed);
    }

    [Fact]
    public void SetDown_FromTheHotbar_OrAKeyThatIncludesAlt()
    {
        // The workbench pack, given first, sits in hotbar slot 1, and using it opens the ghost.
        // Using the slot again closes it.
        Assert.Contains("Ghost: Workbench backpack at (0, 0, 3)", World.Fresh("give ShackWorkbenchBackpack", "give ShackForgeBackpack", "aim 3", "hotbar 1"));
        Assert.DoesNotContain("Ghost", World.Play("hotbar 1", "aim 3"));
        // With no workbench pack in the bag, the forge pack in slot 2 refuses to go down alone.
        Assert.Contains("[Center] The Forge backpack goes down with a Workbench backpack: set that down",
            World.Play("drop ShackWorkbenchBackpack", "hotbar 2"));
        // The order within the key setting does not matter: "U + LeftAlt" answers to LeftAlt+U.
        Assert.Contains("Ghost", World.Fresh("give ShackWorkbenchBackpack", "set Set down key = U + LeftAlt", "key LeftAlt+U", "aim 3"));
    }

    [Fact]
    public void ForgePack_GoesDownBesideTheBench_UnlessBroken()
    {
        // One click sets both packs down, each at its own level. The forge goes 1.25 to the side
        // of the bench.
        string both = World.Fresh("give ShackWorkbenchBackpack 1 2", "give ShackForgeBackpack 1 3", "key U", "aim 3", "click", "show");
        Assert.Contains("Placed: Workbench backpack at (0, 0, 3), facing 0°, level 2, stations: Workbench, models: scaled\n"
            + "Placed: Forge backpack at (-1.25, 0, 3), facing 0°, level 3, stations: Forge, models: scaled\n", both);

        // crafting at the set-down forge wears it out; packed up, it stays in the bag
        string broken = World.Play("set Wear per use = 1000", "walk 1.5", "aim piece_shack_forge_backpack", "use", "give Stone 4", "give Coal 4",
            "give Wood 10", "give Copper 6", "craft ShackForgeBackpack", "tab", "drop ShackForgeBackpack 1", "aim piece_shack_forge_backpack", "altuse", "wait 1.5", "walk -1.5", "key U", "aim 3", "click", "show");
        Assert.Contains("[Center] The Forge backpack is broken, so it stays in your bag: repair it at a forge", broken);
        // Durability 0/200 is the level 3 maximum, 100 + 2 × 50, with nothing left.
        Assert.Contains("  Forge backpack: weight 30, level 3, durability 0/200\n", broken);
        Assert.Contains("Placed: Workbench backpack at (0, 0, 3), facing 0°, level 2,", broken);
        Assert.DoesNotContain("Placed: Forge", broken);
    }

    [Fact]
    public void PlacedBench_IsAStationAtItsLevel()
    {
        string placed = World.Fresh("give ShackWorkbenchBackpack 1 3", "key U", "aim 3", "click", "give Wood 4", "aim 30", "build wood_wall",
            "aim 33 3", "build wood_wall", "walk 1", "aim piece_shack_workbench_backpack", "use", "show");
        // Exactly one of the two walls is built, because the other lies outside the level 3
        // bench's reach.
        Assert.Single(placed.Split('\n'), l => l == "Built wood_wall.");
        Assert.Contains("$msg_missingstation", placed);
        // Durability 200/200 matches level 3. Pack up is offered on Shift + E.
        Assert.Contains("Hover: Workbench backpack (Bench level 3) | Durability: 200/200 | [E] Use | [Shift + E] Pack up", placed);
        Assert.Contains("Station: Workbench, level 3", placed);

        // With Needs a roof on, the bench in the open refuses use.
        Assert.Contains("$msg_stationneedroof", World.Play("tab", "set Needs a roof = true", "use"));
        // One craft at Wear per use 1000 breaks the placed bench, and its hover then reads broken.
        string broken = World.Play("set Needs a roof = false", "set Wear per use = 1000", "use", "give Wood 10", "give DeerHide 2",
            "craft ShackWorkbenchBackpack", "tab", "use", "aim piece_shack_workbench_backpack");
        Assert.Contains("[Center] This bench is broken: pack it up and repair it at a workbench", broken);
        Assert.Contains("Durability: broken", broken);
    }

    [Fact]
    public void PackingUp_TakesTheBar_AndGivesThePackBack()
    {
        string bar = World.Fresh("give ShackWorkbenchBackpack 1 3", "give ShackForgeBackpack", "key U", "aim 3", "click", "walk 1",
            "aim piece_shack_workbench_backpack", "use", "give Wood 10", "give DeerHide 2", "craft ShackWorkbenchBackpack", "tab", "altuse", "wait 0.5", "walk -2", "wait 1", "show");
        // Walking away partway through leaves the bar unfinished, so both packs stay placed.
        Assert.Contains("Bar: Packing up Workbench backpack 55%", bar);
        Assert.Contains("Placed: Forge backpack", bar);

        // Finishing the pack-up returns the forge pack too. The bench comes back worn, with the
        // one point of wear from the earlier craft.
        string packed = World.Play("walk 2", "altuse", "wait 1", "show");
        Assert.Contains("  Forge backpack: weight 30, level 1, durability 100/100\n", packed);
        Assert.Contains("  Workbench backpack: weight 30, level 3, durability 199/200, worn\n", packed);

        // a full bag: at your feet
        string full = World.Play("key U", "aim 2", "click", "give Wood 2000", "aim piece_shack_workbench_backpack", "altuse", "wait 1", "show");
        Assert.Contains("[Center] No room in your inventory: the backpack is at your feet", full);
        Assert.Contains("On the ground: Workbench backpack, level 3, durability 199", full);
    }

    [Fact]
    public void OnlyThePlacerOrAnAdmin_PacksUpOrRemoves_AndRemovedItDropsThePack()
    {
        string other = World.Fresh("give ShackWorkbenchBackpack 1 2", "key U", "aim 3", "click", "player Bjorn", "walk 1",
            "aim piece_shack_workbench_backpack", "altuse", "wait 1", "remove", "show");
        // The pack up and the remove by another player are each refused, so the message appears
        // twice.
        Assert.Equal(2, other.Split("[Center] Only Ragnar can pack this up").Length - 1);
        Assert.Contains("Placed: Workbench backpack", other);

        // An admin removes it. The pack drops with its level and durability, and no Wood comes
        // back.
        string admin = World.Play("player Astrid admin", "aim piece_shack_workbench_backpack", "remove", "show");
        Assert.Contains("Removed.", admin);
        Assert.DoesNotContain("Placed:", admin);
        Assert.Contains("On the ground: Workbench backpack, level 2, durability 150", admin);
        Assert.DoesNotContain("Wood", admin);
    }
}
