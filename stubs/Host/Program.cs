// The start: `ValheimHost [--dir GAME_FOLDER] [--no-config-manager] [COMMAND_FILE ...]`.
// Loads Controller Chords into the Valheim stand-in, then reads commands, one a line, from the
// files named or from standard input (see README.md for the list). Quits at `quit` or the end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class Program
{
    public static int Main(string[] args)
    {
        string folder = Directory.GetCurrentDirectory();
        bool configManager = true;
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--dir") folder = args[++i];
            else if (args[i] == "--no-config-manager") configManager = false;
            else files.Add(args[i]);
        }

        Game.Start(folder, configManager);
        bool echo = files.Count > 0 || System.Console.IsInputRedirected;
        IEnumerable<string> lines = files.Count > 0 ? files.SelectMany(File.ReadLines) : ReadInput();
        foreach (string line in lines)
        {
            if (echo && line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) System.Console.WriteLine("> " + line.Trim());
            if (!Game.Execute(line)) return 0;
        }
        Game.Execute("quit");
        return 0;
    }

    private static IEnumerable<string> ReadInput()
    {
        string line;
        while ((line = System.Console.ReadLine()) != null) yield return line;
    }
}
