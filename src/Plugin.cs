/*
 * Entry point that switches the mod on once at startup and then drives it every frame. Awake binds
 * the settings, then initializes Access, applies every Harmony patch in this assembly and
 * initializes Content. If any of those steps throws, it removes the patches again and leaves ready
 * false. Update runs only after a clean start, and calls Worn, Placing and PackingUp in that order
 * each frame.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;

namespace CysaLia.WorkbenchPack;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
// everyone needs the mod at the same minor version; admin-only settings
// always come from the server
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "cysalia.workbenchpack";
    public const string PluginName = "ZenteRa";
    public const string PluginVersion = "1.2.0";

    internal static ManualLogSource Log;
    /// <summary>
    /// Stays false when startup failed, so Update does nothing and the mod stays off.
    /// </summary>
    bool ready;

    void Awake()
    {
        // Log has to be set before Settings.Bind, because Bind logs its default migrations through
        // Plugin.Log.
        Log = Logger;
        Settings.Bind(Config);
        Harmony harmony = new(PluginGuid);
        try
        {
            Access.Init();
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Content.Init();
        }
        catch (Exception e)
        {
            // every patch comes back out and the mod stays off
            harmony.UnpatchAll(harmony.Id);
            Log.LogError($"{PluginName} could not hook into this game version; the backpack is not added. {e}");
            return;
        }
        // Only reached when no exception was thrown, so every hook is in place.
        ready = true;
        Log.LogInfo($"{PluginName} {PluginVersion} ready (weight {Settings.Weight.Value}, "
            + $"{Settings.SlowPercent.Value}% slower while carried).");
    }

    void Update()
    {
        if (!ready) return;
        Worn.Update();
        Placing.Update();
        PackingUp.Update();
    }
}
