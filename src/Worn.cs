using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// A bench the backpack makes: worn on a player's back, or set down.
/// </summary>
internal interface IBench
{
    bool Worn { get; }
    int Level { get; }
    bool Broken { get; }
    bool HasCutter { get; }
    void Wear(float amount);
}

/// <summary>What a registered station is to its bench.</summary>
internal enum Role { Workbench, Forge, Cutter }

/// <summary>
/// The bench of one worn backpack item: its level, durability and
/// stonecutter are the item's own.
/// </summary>
internal class BackBench : IBench
{
    private readonly ItemDrop.ItemData item;

    public BackBench(ItemDrop.ItemData item) { this.item = item; }

    public bool Worn => true;
    public int Level => Mathf.Clamp(item.m_quality, 1, Content.MaxLevel);
    public bool Broken => Content.Broken(item);
    public bool HasCutter => Content.HasCutter(item);

    public bool IsFor(ItemDrop.ItemData other) => other == item;

    public void Wear(float amount)
    {
        if (amount > 0f) item.m_durability = Mathf.Max(0f, item.m_durability - amount);
    }
}

/// <summary>
/// The backpack a player wears.
/// </summary>
internal static class Worn
{
    /// <summary>The utility-slot item when it is a Workbench backpack, else null.</summary>
    public static ItemDrop.ItemData Item(Player player)
    {
        ItemDrop.ItemData item = player ? Access.UtilityItem(player) : null;
        return Content.IsOurs(item) ? item : null;
    }
}
