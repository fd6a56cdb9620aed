/*
 * Finds the game data folder and reads its JSON files into simulation data and AI settings. The
 * SELDERA_DATA environment variable can replace the packaged folder, and every file goes through
 * Read, which throws when a file cannot be opened.
 */
using System;
using System.IO;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Ai;
using FileAccess = Godot.FileAccess;

namespace Seldera.Client;

public static class DataLoader
{
    internal static string Dir
    {
        get
        {
            string env = System.Environment.GetEnvironmentVariable("SELDERA_DATA");
            // Backslashes become slashes and trailing slashes are removed, so "C:\data\" becomes
            // "C:/data".
            return string.IsNullOrEmpty(env) ? "res://data" : env.Replace('\\', '/').TrimEnd('/');
        }
    }

    public static GameData Load()
    {
        (string balance, string units) = ReadTexts();
        return GameData.Load(balance, units);
    }

    public static AiConfig LoadAi()
    {
        AiConfig ai;
        try
        {
            ai = AiConfig.Load(Read(Dir + "/ai.json"));
        }
        catch (Exception e)
        {
            Godot.GD.PrintErr("ai.json: " + e.Message + " (using defaults)");
            ai = new AiConfig();
        }
        // Custom personalities are added whether the file loaded or not.
        return CustomAi.AddTo(ai);
    }

    public static (string balance, string units) ReadTexts()
        => (Read(Dir + "/balance.json"), Read(Dir + "/units.json"));

    private static string Read(string path)
    {
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        if (f is null)
            throw new FileNotFoundException($"Cannot open {path}: {FileAccess.GetOpenError()}");
        return f.GetAsText();
    }
}
