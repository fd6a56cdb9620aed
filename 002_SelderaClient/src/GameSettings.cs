using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>
/// Player settings persisted to user://settings.cfg (via Godot's ConfigFile). Loaded at startup,
/// rewritten whenever something changes: sfx level, per-set custom unit layout, etc. Keep it small
/// and additive — anything new is a section/key in the cfg.
/// </summary>
public static class GameSettings
{
    public const string Path = "user://settings.cfg";

    public static bool SfxMuted;

    /// <summary>A set's chosen display order, restricted to ids that still exist (stale entries dropped, new ones appended) — or its default order if there's no custom layout.</summary>
    public static List<string> Order(GameData data, string set)
    {
        List<string> defaults = data.DefaultOrder(set);
        if (!_layout.TryGetValue(set, out List<string> saved)) return defaults.ToList();
        // Keep saved ids that still exist, dropping duplicates; e.g. saved [c,a,x] with defaults
        // [a,b,c] gives [c,a].
        List<string> order = saved.Where(defaults.Contains).Distinct().ToList();
        // Ids missing from the saved order go at the end in default order, giving [c,a,b].
        order.AddRange(defaults.Where(id => !order.Contains(id)));
        return order;
    }

    /// <summary>Record a set's chosen order; reset it to the default order if it matches.</summary>
    public static void SetOrder(GameData data, string set, List<string> ids)
    {
        // A layout equal to the default is not stored, so Save writes no key for it.
        if (ids.SequenceEqual(data.DefaultOrder(set))) { _layout.Remove(set); }
        else _layout[set] = ids.ToList();
    }

    public static void ResetLayout() => _layout.Clear();

    public static void Load()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(Path) != Error.Ok) return; // no/unreadable file → keep defaults
        SfxVolume = Mathf.Clamp((float)cfg.GetValue("audio", "sfx_volume", 1.0).AsDouble(), 0f, 1f);
        SfxMuted = cfg.GetValue("audio", "sfx_muted", false).AsBool();
        _layout.Clear();
        foreach (string set in GameData.UnitSetKeys)
        {
            string saved = cfg.GetValue("layout", set, "").AsString();
            if (saved.Length > 0) _layout[set] = saved.Split(',', System.StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    public static void Save()
    {
        var cfg = new ConfigFile();
        // Read the existing file first so keys outside these sections survive the rewrite.
        cfg.Load(Path);
        cfg.SetValue("audio", "sfx_volume", SfxVolume);
        cfg.SetValue("audio", "sfx_muted", SfxMuted);
        // Erase the whole section so sets that were reset or removed from the layout leave no
        // stale key.
        if (cfg.HasSection("layout")) cfg.EraseSection("layout");
        foreach (var (set, ids) in _layout) cfg.SetValue("layout", set, string.Join(",", ids));
        cfg.Save(Path);
    }

    public static float SfxVolume = 1f;
    private static readonly Dictionary<string, List<string>> _layout = new();

    /// <summary>Apply the current in-memory audio settings to the running players (load/change time).</summary>
    public static void ApplyAudio()
    {
        SfxPlayer.Volume = SfxVolume;
        SfxPlayer.Muted = SfxMuted;
        SfxPlayer.ApplyBus();
    }
}
