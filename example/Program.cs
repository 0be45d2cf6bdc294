using System;
using System.IO;

namespace CysaLia.WorkbenchPack;

// Starts the game with the plugin, then plays the actions typed on standard input, one a line.
internal static class Program
{
    private static void Main(string[] args)
    {
        var host = new Host(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"), Console.Out);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            host.Do(line);
        }
    }
}
