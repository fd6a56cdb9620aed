/*
 * Supplies campaign content and per-slot player progress to the client. The mission manifest is
 * read once from packaged resources and cached, and mission definitions are loaded from the same
 * folder, with Peek memoizing them by id. Progress lives in one config file per slot under Root,
 * while a separate profiles file remembers the current slot; Slot resolves that choice lazily and
 * repairs it when the chosen slot's file is gone. Readers go through Progress(), which rereads the
 * current slot file on every call, so each writer loads, changes and saves the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Scenarios;
using FileAccess = Godot.FileAccess;

namespace Seldera.Client;
public static class Campaigns
{
    public static string Root { get; set; } = "user://";
    public const int Slots = 5;
    public const int NameLength = 20;
    public const string DefaultName = "Operator";
    private const string ProfilesFile = "profiles.cfg";
    /// <summary>
    /// Written into the meta section when a profile is created and on every recorded win.
    /// </summary>
    private const int ProgressVersion = 1;
    private static CampaignManifest _manifest;
    /// <summary>
    /// Cached current slot; 0 stands for no profile.
    /// </summary>
    private static int _slot;
    private static string PathOf(string file) => Root + file;
    private static string SlotPath(int slot) => PathOf("campaign_" + slot + ".cfg");
    public static CampaignManifest Manifest
    {
        get
        {
            // The manifest is stored only after Load and Validate both return, so a throw leaves
            // nothing cached and the next access retries.
            if (_manifest is not null)
            {
                return _manifest;
            }
            CampaignManifest manifest = CampaignManifest.Load(Read("res://campaigns/campaign.json"));
            // The predicate tells Validate whether a mission id has a JSON file in the campaigns
            // folder.
            manifest.Validate(id => FileAccess.FileExists("res://campaigns/" + id + ".json"));
            return _manifest = manifest;
        }
    }
    /// <summary>
    /// Ids the manifest does not list are rejected before any file is opened; included files named
    /// by the definition are resolved relative to the campaigns folder, and every call builds a new
    /// definition.
    /// </summary>
    public static ScenarioDefinition Load(string id)
    {
        if (Manifest.Mission(id) is null)
        {
            throw new ArgumentException("Unknown mission '" + id + "'.");
        }
        var definition = ScenarioDefinition.Load(Read("res://campaigns/" + id + ".json"), name => Read("res://campaigns/" + name));
        Manifest.ValidatePresentation(definition.Presentation);
        return definition;
    }
    private static readonly Dictionary<string, ScenarioDefinition> _cache = [];
    /// <summary>
    /// Memoizes Load per id; if Load throws, no entry is added and the exception reaches the
    /// caller.
    /// </summary>
    public static ScenarioDefinition Peek(string id)
    {
        if (!_cache.TryGetValue(id, out ScenarioDefinition definition))
        {
            _cache[id] = definition = Load(id);
        }
        return definition;
    }
    public static string Title(string id) => Peek(id).Title;
    public readonly record struct Record(bool Completed, double BestSeconds, int Bonuses);
    public readonly record struct Profile(int Slot, bool Exists, string Name, int Completed, string LastPlayed, bool Veteran = false);
    /// <summary>
    /// Resolution order: the cached slot if its file still exists, then the saved current slot if
    /// it is within 1..Slots and its file exists, then the lowest slot with a file, or 0 when none
    /// exists. Example: saved current is 2, campaign_2.cfg is gone and only slot 4 exists, so 4 is
    /// returned and written back.
    /// </summary>
    public static int Slot
    {
        get
        {
            if (_slot > 0 && FileAccess.FileExists(SlotPath(_slot)))
            {
                return _slot;
            }
            var config = new ConfigFile();
            // A missing profiles file leaves the config empty, so current falls back to 0.
            config.Load(PathOf(ProfilesFile));
            int current = (int)config.GetValue("profiles", "current", 0);
            if (current >= 1 && current <= Slots && FileAccess.FileExists(SlotPath(current)))
            {
                return _slot = current;
            }
            int first = Enumerable.Range(1, Slots).FirstOrDefault(slot => FileAccess.FileExists(SlotPath(slot)));
            // The profiles file is rewritten only when the choice actually changes.
            if (first != current)
            {
                Use(first);
            }
            return _slot = first;
        }
    }
    public static bool HasProfile => Slot > 0;
    /// <summary>
    /// Both properties reread the slot file on each access and yield the defaults when there is no
    /// profile.
    /// </summary>
    public static string Callsign => (string)Progress().GetValue("meta", "name", DefaultName);
    public static bool Veteran => (bool)Progress().GetValue("meta", "veteran", false);
    /// <summary>
    /// Returns one entry per slot from 1 to Slots, with an empty placeholder where no file exists;
    /// the completed count includes only ids the manifest lists.
    /// </summary>
    public static List<Profile> Profiles()
    {
        return [.. Enumerable.Range(1, Slots).Select(slot =>
        {
            if (!FileAccess.FileExists(SlotPath(slot)))
            {
                return new Profile(slot, false, "", 0, "");
            }
            ConfigFile cfg = Load(slot);
            int completed = Manifest.MissionIds.Count(id => (bool)cfg.GetValue("completed", id, false));
            return new Profile(slot, true,
                (string)cfg.GetValue("meta", "name", DefaultName),
                completed,
                (string)cfg.GetValue("meta", "last_played", ""),
                (bool)cfg.GetValue("meta", "veteran", false));
        })];
    }
    /// <summary>
    /// Any existing file in that slot is overwritten with fresh meta, discarding its progress, and
    /// the slot becomes current.
    /// </summary>
    public static void CreateProfile(int slot, string name, bool veteran = false)
    {
        var cfg = new ConfigFile();
        cfg.SetValue("meta", "version", ProgressVersion);
        cfg.SetValue("meta", "name", CleanName(name));
        cfg.SetValue("meta", "veteran", veteran);
        cfg.SetValue("meta", "last_played", Now());
        Save(cfg, slot);
        Use(slot);
    }
    /// <summary>
    /// Requests for empty slots are ignored.
    /// </summary>
    public static void SwitchProfile(int slot)
    {
        if (FileAccess.FileExists(SlotPath(slot)))
        {
            Use(slot);
        }
    }
    public static void RenameProfile(int slot, string name)
    {
        if (!FileAccess.FileExists(SlotPath(slot)))
        {
            return;
        }
        var cfg = Load(slot);
        cfg.SetValue("meta", "name", CleanName(name));
        Save(cfg, slot);
    }
    public static void DeleteProfile(int slot)
    {
        if (FileAccess.FileExists(SlotPath(slot))
            && DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SlotPath(slot))) != Error.Ok)
        {
            GD.PushWarning("Could not delete campaign profile " + slot + ".");
            return;
        }
        if (slot == Slot)
        {
            Use(Enumerable.Range(1, Slots).FirstOrDefault(item => FileAccess.FileExists(SlotPath(item))));
        }
    }
    /// <summary>
    /// Trims, cuts to NameLength and trims again, falling back to DefaultName when blank. Example:
    /// "  Red Squadron Leader Two  " trims to 23 characters, cuts to "Red Squadron Leader " and
    /// ends as "Red Squadron Leader".
    /// </summary>
    public static string CleanName(string name)
    {
        name = name.Trim();
        if (name.Length > NameLength)
        {
            name = name.Substring(0, NameLength).TrimEnd();
        }
        return name.Length > 0 ? name : DefaultName;
    }
    /// <summary>
    /// Updates the cache and the saved choice while keeping other entries of the profiles file; a
    /// failed save only warns, and the in-memory choice still changes.
    /// </summary>
    private static void Use(int slot)
    {
        _slot = slot;
        var config = new ConfigFile();
        config.Load(PathOf(ProfilesFile));
        config.SetValue("profiles", "current", slot);
        if (config.Save(PathOf(ProfilesFile)) != Error.Ok)
        {
            GD.PushWarning("Could not save the campaign profile choice.");
        }
    }
    private static ConfigFile Load(int slot)
    {
        var cfg = new ConfigFile();
        // The load result is ignored, so a missing or unreadable file yields an empty config.
        cfg.Load(SlotPath(slot));
        return cfg;
    }
    private static void Save(ConfigFile cfg, int slot)
    {
        if (cfg.Save(SlotPath(slot)) != Error.Ok)
        {
            GD.PushWarning("Could not save campaign profile " + slot + ".");
        }
    }
    /// <summary>
    /// Local time, with a space between date and time.
    /// </summary>
    private static string Now() => Time.GetDatetimeStringFromSystem(false, true);
    /// <summary>
    /// With no profile an empty config is returned, so every reader gets its default values.
    /// </summary>
    private static ConfigFile Progress() => HasProfile ? Load(Slot) : new ConfigFile();
    public static Record RecordOf(string id)
    {
        var cfg = Progress();
        return new Record(
            (bool)cfg.GetValue("completed", id, false),
            (double)cfg.GetValue("best_seconds", id, 0.0),
            (int)cfg.GetValue("bonuses", id, 0));
    }
    public static bool Completed(string id) => RecordOf(id).Completed;
    public static HashSet<string> CompletedSet()
    {
        var cfg = Progress();
        return Manifest.MissionIds.Where(id => (bool)cfg.GetValue("completed", id, false)).ToHashSet();
    }
    /// <summary>
    /// Returns whether this time is a new best. A stored 0 means no time yet, so a first win always
    /// counts: old 95.2 and seconds 90 stores 90, while seconds 100 keeps 95.2. Bonuses keep the
    /// larger of the old and new values.
    /// </summary>
    public static bool RecordWin(string id, double seconds, int bonuses)
    {
        if (!HasProfile)
        {
            return false;
        }
        var cfg = Progress();
        // Taken before this mission is marked completed, so reached intermissions are judged
        // against the earlier progress.
        HashSet<string> completed = CompletedSet();
        foreach (var intermission in Manifest.ReachedIntermissions(id, completed))
        {
            // Intermissions already acknowledged are not queued again.
            if (!(bool)cfg.GetValue("intermissions_seen", intermission.Id, false))
            {
                cfg.SetValue("intermissions_pending", intermission.Id, true);
            }
        }
        cfg.SetValue("meta", "version", ProgressVersion);
        double old = (double)cfg.GetValue("best_seconds", id, 0.0);
        bool fastest = old <= 0 || seconds < old;
        cfg.SetValue("completed", id, true);
        if (fastest)
        {
            cfg.SetValue("best_seconds", id, seconds);
        }
        cfg.SetValue("bonuses", id, Math.Max(bonuses, (int)cfg.GetValue("bonuses", id, 0)));
        cfg.SetValue("meta", "last_played", Now());
        Save(cfg, Slot);
        return fastest;
    }
    /// <summary>
    /// Ids come back in manifest order, limited to intermissions the manifest declares.
    /// </summary>
    public static List<string> PendingIntermissions()
    {
        var cfg = Progress();
        return [.. Manifest.Intermissions
            .Where(i => (bool)cfg.GetValue("intermissions_pending", i.Id, false))
            .Select(i => i.Id)];
    }
    /// <summary>
    /// Flags stored in the file but absent from the manifest are ignored.
    /// </summary>
    public static HashSet<string> Flags()
    {
        var cfg = Progress();
        return Manifest.Flags.Where(id => (bool)cfg.GetValue("flags", id, false)).ToHashSet();
    }
    /// <summary>
    /// Unknown flag ids and calls without a profile are ignored.
    /// </summary>
    public static void SetFlag(string id)
    {
        if (!HasProfile || !Manifest.Flags.Contains(id))
        {
            return;
        }
        var cfg = Progress();
        cfg.SetValue("flags", id, true);
        Save(cfg, Slot);
    }
    /// <summary>
    /// Moving an id from pending to seen keeps RecordWin from queueing it again.
    /// </summary>
    public static void AcknowledgeIntermission(string id)
    {
        if (!HasProfile || !Manifest.Intermissions.Any(i => i.Id == id))
        {
            return;
        }
        var cfg = Progress();
        cfg.SetValue("intermissions_pending", id, false);
        cfg.SetValue("intermissions_seen", id, true);
        Save(cfg, Slot);
    }
    /// <summary>
    /// Rounds to whole seconds, then prints unpadded minutes and two-digit seconds: 125.6 becomes
    /// 126 and "2:06".
    /// </summary>
    public static string Clock(double seconds)
    {
        int total = (int)Math.Round(seconds);
        return (total / 60) + ":" + (total % 60).ToString("00");
    }
    private static string Read(string path)
    {
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        // A failed open returns null, which becomes a FileNotFoundException naming the path.
        return file?.GetAsText() ?? throw new FileNotFoundException(path);
    }
}
