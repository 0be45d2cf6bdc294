using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CysaLia.WorkbenchPack;

/// <summary>
/// The one game of the test run, started by the example's host: Harmony's patches and the mod's
/// statics are process-wide.
/// </summary>
internal static class World
{
    /// <summary>
    /// The process id in the folder name keeps separate test processes from sharing one config
    /// file.
    /// </summary>
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "workbenchpack-tests-" + Environment.ProcessId);
    public static readonly string ConfigFile = Path.Combine(ConfigDir, "cysalia.workbenchpack.cfg");
    private static readonly StringWriter output = new StringWriter();
    /// <summary>
    /// Static initializers run in textual order. output must exist before Host starts the game, and
    /// StartLog must follow Host to catch what the start printed.
    /// </summary>
    public static readonly Host Host = new Host(ConfigDir, output);
    public static readonly string StartLog = Take();

    private static string Take()
    {
        string text = output.ToString();
        // Clearing the buffer makes each call return only what was printed since the call before.
        output.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>Plays the actions on from where the last ones left off; what the game showed.</summary>
    public static string Play(params string[] actions)
    {
        foreach (string action in actions) Host.Do(action);
        return Take();
    }

    /// <summary>
    /// Plays the actions from a fresh start: a new player at the spawn, facing north, with nothing in the bag;
    /// nothing placed or dropped; every setting at its default.
    /// </summary>
    public static string Fresh(params string[] actions)
    {
        // Only pieces with a creator are destroyed. World pieces such as piece_workbench stay for
        // tests that walk to them.
        foreach (Piece piece in Piece.s_allPieces.Where(p => p.GetCreator() != 0).ToList()) ZNetScene.instance.Destroy(piece.gameObject);
        foreach (ItemDrop drop in ItemDrop.s_instances.ToList()) ZNetScene.instance.Destroy(drop.gameObject);
        foreach (var entry in Host.Plugin.Config.Entries.Where(e => e.Definition.Key != "Settings version")) entry.BoxedValue = entry.DefaultValue;
        InventoryGui.instance.Hide();
        Game.instance.SpawnPlayer(Vector3.zero, "Ragnar");
        SynchronizationManager.Instance.PlayerIsAdmin = false;
        // One frame lets the reset take effect. Take then throws away what it printed, so the
        // result holds only the actions' output.
        Loop.Frame(Host.Step);
        Take();
        return Play(actions);
    }

    /// <summary>Runs the example as its own process on a config folder, with these actions typed in.</summary>
    public static string RunExample(string configDir, string input)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "WorkbenchPack.Example.dll")}\" \"{configDir}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process process = Process.Start(start);
        process.StandardInput.Write(input);
        // Closing the input marks its end for the example.
        process.StandardInput.Close();
        // Output is read to the end before waiting, so a full pipe can't stall the child while
        // this process waits for it to exit.
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
