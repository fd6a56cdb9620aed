/*
 * Stores user-tuned AI dial values for a fixed pair of custom personalities in one config file,
 * one section per name, and merges them into an AiConfig. Values reads a section back, Save
 * replaces it, and AddTo and For pass the stored values to AiDials.Customized with "balanced".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim.Ai;

namespace Seldera.Client;
public static class CustomAi
{
    private const string SavePath = "user://custom_ai.cfg";
    public static readonly string[] Names = ["custom1", "custom2"];
    /// <summary>
    /// A missing file or section gives an empty dictionary; keys AiDials.Find does not recognize
    /// are dropped.
    /// </summary>
    public static Dictionary<string, double> Values(string name)
    {
        var values = new Dictionary<string, double>();
        var config = new ConfigFile();
        if (config.Load(SavePath) != Error.Ok || !config.HasSection(name))
        {
            return values;
        }
        foreach (string key in config.GetSectionKeys(name))
        {
            if (AiDials.Find(key) is not null)
            {
                values[key] = (double)config.GetValue(name, key);
            }
        }
        return values;
    }
    public static void Save(string name, IReadOnlyDictionary<string, double> values)
    {
        var config = new ConfigFile();
        config.Load(SavePath);
        // Erasing first keeps keys absent from the new values from lingering; the save result is
        // not checked.
        if (config.HasSection(name))
        {
            config.EraseSection(name);
        }
        foreach (var (key, value) in values)
        {
            config.SetValue(name, key, value);
        }
        config.Save(SavePath);
    }
    /// <summary>
    /// Changes the given config in place and returns the same instance.
    /// </summary>
    public static AiConfig AddTo(AiConfig ai)
    {
        foreach (string name in Names)
        {
            ai.Utility.Personalities[name] = AiDials.Customized(ai, name, Values(name), "balanced").Utility.Personalities[name];
        }
        return ai;
    }
    /// <summary>
    /// Matches specs such as "Utility:Custom1" case-insensitively; any other spec returns ai
    /// unchanged.
    /// </summary>
    public static AiConfig For(string spec, AiConfig ai)
    {
        string[] parts = spec.ToLowerInvariant().Split(':');
        string name = parts.Length > 1 && parts[0] == "utility" ? parts[1] : null;
        return name is null || !Names.Contains(name) ? ai : AiDials.Customized(ai, name, Values(name), "balanced");
    }
}
