// Stand-in host's console, not part of the plugin: reads one command per line from stdin and feeds
// it to Example.Host. First argument: the config folder (default BepInEx/config here).
using System;
using System.IO;

internal static class Program
{
    static void Main(string[] args)
    {
        string config = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        using (var host = new Example.Host(config))
            for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                Console.WriteLine("> " + line);
                host.Run(line);
                if (line.Trim() == "quit") break;
            }
    }
}
