/*
 * Holds every configuration entry and binds all of them in one pass. Bind registers the entries in
 * display order and threads a shared counter through them, so each one gets a lower Order than the
 * one before. It also moves old default values to new ones once, then subscribes to
 * SettingChanged, which bumps Version and calls Content.ApplySettings. W marks an entry
 * admin-only, so Jotunn's synchronization takes its value from the server, while A keeps an entry
 * local to this PC.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace CysaLia.WorkbenchPack;

/// <summary>
/// Plugin configuration; every value applies the moment it changes.
/// </summary>
static class Settings
{
    /// <summary>
    /// Local to this PC (bound through A). Placing checks it each frame with its own Alt rule.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> SetDownKey;
    public static ConfigEntry<bool> WearAfterPackUp;
    /// <summary>
    /// Old files that still hold the former default are moved to the new one in Bind.
    /// </summary>
    public static ConfigEntry<float> Weight;
    public static ConfigEntry<int> SlowPercent;
    public static ConfigEntry<bool> NeedsRoof;
    public static ConfigEntry<bool> OwnerOnly;
    /// <summary>
    /// What the level 1 backpack costs: item prefab names with amounts,
    /// comma separated ("Wood:10, DeerHide:2").
    /// </summary>
    public static ConfigEntry<string> CraftCost;
    public static ConfigEntry<bool> BuildWhileWorn;
    public static ConfigEntry<float> BuildRadius;
    public static ConfigEntry<float> BuildRadiusPerLevel;
    /// <summary>
    /// By the descriptions, a level 3 backpack gets 100 + 2 × 50 = 200 with the defaults.
    /// </summary>
    public static ConfigEntry<float> Durability;
    public static ConfigEntry<float> DurabilityPerLevel;
    public static ConfigEntry<float> WearPerUse;
    public static ConfigEntry<bool> RepairNeedsLevel;
    public static ConfigEntry<float> CutterWeight;
    public static ConfigEntry<float> CutterRadius;
    /// <summary>
    /// Which one-time setting changes this file has had; 2 moves the old
    /// weight/slow defaults 50 and 25 to 30 and 15.
    /// </summary>
    public static ConfigEntry<int> SettingsVersion;

    /// <summary>
    /// Kept apart from Weight, so the two packs can be tuned separately.
    /// </summary>
    public static ConfigEntry<float> ForgeWeight;
    public static ConfigEntry<int> ForgeSlowPercent;

    /// <summary>
    /// What the level 1 forge backpack costs: same format as
    /// CraftCost; empty (default) takes what building the real forge costs.
    /// </summary>
    public static ConfigEntry<string> ForgeCraftCost;

    /// <summary>Bumped on every settings change.</summary>
    public static int Version;

    /// <summary>
    /// Carries the config file and a running Order counter. Bind passes it by ref, so each W or A
    /// call lowers the same counter. Passed by value, every entry would get the same Order.
    /// </summary>
    struct S { public ConfigFile config; public int order; }

    /// <summary>
    /// The order of the calls matters: Weight and SlowPercent must be bound before the migration
    /// below reads them, and the change handler is added last.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Counting down from 100 makes a config manager list the entries in the order they are
        // bound here.
        S s = new() { config = config, order = 100 };

        SetDownKey = A("0 - This PC", "Set down key", new KeyboardShortcut(KeyCode.U),
            "Sets down the backpack you're wearing (worn gear isn't in the hotbar). The hotbar key does "
            + "it when the backpack is in your hotbar. Not while Alt is held (Alt+U toggles the compass), "
            + "unless the key includes Alt.", null, ref s);
        // a lone G (the old default) moves to U
        if (SetDownKey.Value.MainKey == KeyCode.G)
        {
            // Only a lone G moves, so a shortcut such as Ctrl+G that the user chose stays as it
            // is.
            if (!SetDownKey.Value.Modifiers.Any())
            {
                // This is saved at once, before the handler at the end is subscribed, so it
                // doesn't bump Version.
                SetDownKey.Value = new KeyboardShortcut(KeyCode.U);
                Plugin.Log.LogInfo("Set down key moved from G (the game's radial menu key) to U.");
            }
        }
        WearAfterPackUp = A("0 - This PC", "Wear after packing up", true,
            "Packing the bench up puts the backpack straight on your back when your utility slot is free.",
            null, ref s);
        Weight = W("1 - General", "Weight", 30f,
            "Weight of the backpack, worn or in the bag.", new AcceptableValueRange<float>(0f, 300f), ref s);
        SlowPercent = W("1 - General", "Slower while carried", 15,
            "How much slower you walk, run and swim while the backpack is anywhere in your inventory "
            + "(worn or in the bag), in percent. In a cart or a chest it doesn't slow you. Adds to the "
            + "forge backpack's when you carry both.",
            new AcceptableValueRange<int>(0, 90), ref s);
        // Bound directly instead of through W or A: it is hidden from the config manager, takes no
        // Order and is not admin-only.
        SettingsVersion = config.Bind("9 - Internal", "Settings version", 0,
            new ConfigDescription("Which setting changes this file has had. Don't edit.",
                null, new ConfigurationManagerAttributes { Browsable = false }));
        // Runs once per file. An exact match moves the value: Weight 50 becomes 30, while 45 stays
        // 45.
        if (SettingsVersion.Value < 2)
        {
            // the old defaults move to the new ones; changed values stay
            if (Weight.Value == 50f)
            {
                Weight.Value = 30f;
                Plugin.Log.LogInfo("Weight moved from the old default 50 to 30.");
            }
            if (SlowPercent.Value == 25)
            {
                SlowPercent.Value = 15;
                Plugin.Log.LogInfo("Slower while carried moved from the old default 25% to 15%.");
            }
            // Marks the migration done, so a value the user later sets back to 50 is kept.
            SettingsVersion.Value = 2;
        }
        NeedsRoof = W("1 - General", "Needs a roof", false,
            "Crafting at the backpack needs a roof over it, like the real workbench. Off: it works anywhere.",
            null, ref s);
        OwnerOnly = W("1 - General", "Only the owner can pack up", true,
            "Only the player who set the bench down (or an admin) can pack it up or remove it with the "
            + "hammer.", null, ref s);
        // Given as a string of name:amount pairs, for example "Wood:10, DeerHide:2"; the parsing
        // happens elsewhere.
        CraftCost = W("1 - General", "Craft cost", "Wood:10, DeerHide:2",
            "What crafting the level 1 backpack costs at the workbench: item prefab names with amounts, "
            + "comma separated. Upgrades always cost what the matching real workbench upgrade costs to build.",
            null, ref s);

        BuildWhileWorn = W("2 - Building", "Build while worn", true,
            "The hammer can build around you while you wear the backpack, like near a real workbench. The "
            + "set-down bench always lets you build around it.", null, ref s);
        // Together with the per-level value, a level 3 bench reaches 20 + 2 × 4 = 28 meters, going
        // by the descriptions.
        BuildRadius = W("2 - Building", "Build radius", 20f,
            "Build radius at level 1, in meters. The real workbench has 20.",
            new AcceptableValueRange<float>(0f, 100f), ref s);
        BuildRadiusPerLevel = W("2 - Building", "Build radius per level", 4f,
            "Extra build radius for each level above 1, in meters. The real workbench gets 4 per upgrade.",
            new AcceptableValueRange<float>(0f, 20f), ref s);

        Durability = W("3 - Durability", "Durability", 100f,
            "Durability of a level 1 backpack. Upgrading it gives a new, fully repaired one.",
            new AcceptableValueRange<float>(1f, 10000f), ref s);
        DurabilityPerLevel = W("3 - Durability", "Durability per level", 50f,
            "Extra durability for each level above 1.", new AcceptableValueRange<float>(0f, 5000f), ref s);
        // The range allows 0, which by the description turns wear off completely.
        WearPerUse = W("3 - Durability", "Wear per use", 1f,
            "Durability lost for each craft, upgrade or repair done at the backpack, worn or set down. "
            + "0: it never wears. Broken, it does nothing (no menu, no building, no setting down) until it is repaired.",
            new AcceptableValueRange<float>(0f, 1000f), ref s);
        RepairNeedsLevel = W("3 - Durability", "Repair needs its level", true,
            "Repairing the backpack needs a workbench of at least its level (a real one, or another "
            + "backpack's). Off: any workbench, like vanilla gear. It can never repair itself.",
            null, ref s);

        CutterWeight = W("4 - Stonecutter", "Stonecutter weight", 10f,
            "Extra weight of a backpack with a stonecutter packed in.",
            new AcceptableValueRange<float>(0f, 300f), ref s);
        CutterRadius = W("4 - Stonecutter", "Stonecutter build radius", 20f,
            "How far from the backpack (worn or set down) stone pieces can be built, in meters. The real "
            + "stonecutter has 20. \"Build while worn\" covers it too.",
            new AcceptableValueRange<float>(0f, 100f), ref s);

        ForgeWeight = W("5 - Forge", "Forge weight", 30f,
            "Weight of the forge backpack in the bag.", new AcceptableValueRange<float>(0f, 300f), ref s);
        ForgeSlowPercent = W("5 - Forge", "Forge slower while carried", 15,
            "How much slower you move while a forge backpack is in your inventory, in percent. Adds to "
            + "the workbench backpack's when you carry both.",
            new AcceptableValueRange<int>(0, 90), ref s);
        // An empty string is the default and, as described, means the real forge's build cost is
        // used.
        ForgeCraftCost = W("5 - Forge", "Forge craft cost", "",
            "What crafting the level 1 forge backpack costs at a forge: item prefab names with amounts, "
            + "comma separated. Empty: what building a real forge costs. Upgrades always cost what the "
            + "matching real forge upgrade costs to build. Durability and repairs follow "
            + "\"3 - Durability\".", null, ref s);

        // Covers every entry in this file, admin-only values pushed from the server included.
        // Content.ApplySettings runs after Version has been bumped.
        config.SettingChanged += (_, _) => { Version++; Content.ApplySettings(); };
    }

    /// <summary>
    /// The post-decrement hands out Order 100 to the first entry and 99 to the next. BepInEx clamps
    /// values to the given range, if there is one.
    /// </summary>
    static ConfigEntry<T> W<T>(string section, string key, T value, string description,
        AcceptableValueBase range, ref S s) =>
        s.config.Bind(section, key, value,
            new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = s.order-- }));

    /// <summary>
    /// A setting for this PC only: not admin-only, so it isn't taken from
    /// the server.
    /// </summary>
    static ConfigEntry<T> A<T>(string section, string key, T value, string description,
        AcceptableValueBase range, ref S s) =>
        s.config.Bind(section, key, value,
            new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { Order = s.order-- }));
}
