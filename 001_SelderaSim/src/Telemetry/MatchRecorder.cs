/*
 * Builds a JSON-lines match log in memory: each call serializes one dictionary into a string and
 * appends it to the line list, and Save writes that list to disk. The constructor writes a header
 * line of type "match" with the players, the seed and a RecordingManifest snapshot. RecordAgent
 * and Command, called directly or through Attach, then append typed entries stamped with world
 * time and tick. Tick turns simulation events into entries and also writes economy and damage
 * snapshots on the configured interval. Nothing reaches disk until Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Seldera.Sim.Ai;
using Seldera.Sim.Scenarios;

namespace Seldera.Sim.Telemetry;

/// <summary>
/// Records a match for deterministic replay and analysis.
///
/// The recording is self-contained: setup, data manifest, generated map, every command with its outcome,
/// scenario objectives, base events, economy/damage snapshots and the final result.
/// </summary>
public sealed class MatchRecorder
{
    /// <summary>
    /// One serialized JSON object per entry, kept in the order recorded; Save writes them one per
    /// line.
    /// </summary>
    private readonly List<string> _lines = new();
    private readonly double _snapshotSeconds;
    /// <summary>
    /// Starts at zero, so the first Tick call always writes a snapshot; each interval snapshot
    /// taken in Tick pushes it forward by one interval.
    /// </summary>
    private double _nextSnapshot;

    public IReadOnlyList<string> Lines => _lines;
    /// <summary>
    /// Set only by Save; recording more lines afterwards does not clear it.
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// When setup is null, RecordingManifest.Capture builds one from the world's seed, countdown
    /// and players; the scenario is attached to the manifest after capture.
    /// </summary>
    public MatchRecorder(World w, string label = "", double snapshotSeconds = 15, MatchSetup setup = null, ScenarioDefinition scenario = null)
    {
        _snapshotSeconds = snapshotSeconds;
        var manifest = RecordingManifest.Capture(w, setup);
        manifest.Scenario = scenario;

        Add(new Dictionary<string, object>
        {
            ["t"] = Round(w.Time), ["type"] = "match", ["label"] = label, ["seed"] = w.Layout.Seed,
            ["map"] = $"{w.Map.Width}x{w.Map.Height}", ["protocol"] = 1,
            ["started"] = DateTime.UtcNow.ToString("o"),
            ["players"] = w.Players.Select(p => new Dictionary<string, object> { ["id"] = p.Id, ["name"] = p.Name, ["team"] = p.Team }).ToList(),
            ["manifest"] = manifest
        });
    }

    /// <summary>
    /// The time stamp is fixed at 0 whatever the world time, and no tick field is written. Options
    /// become a JsonElement through the game's serializer options, so they nest as a JSON object
    /// inside the entry.
    /// </summary>
    public void RecordAgent(int player, string spec, AgentOptions options, double intervalSeconds, double firstDecisionAt = 0)
    {
        Add(new Dictionary<string, object>
        {
            ["t"] = 0, ["type"] = "agent", ["player"] = player, ["spec"] = spec,
            ["intervalSeconds"] = intervalSeconds, ["firstDecisionAt"] = firstDecisionAt,
            ["options"] = JsonSerializer.SerializeToElement(options, GameData.JsonOptions)
        });
    }

    /// <summary>
    /// Subscribes to the simulation's CommandApplied event and reads sim.World each time a command
    /// is reported.
    /// </summary>
    public void Attach(Simulation sim) => sim.CommandApplied += (c, ok, msg) => Command(sim.World, c, ok, msg);

    public void Command(World w, Command c, bool ok, string message)
    {
        var entry = Entry(w, "command");
        entry["player"] = c.PlayerId;
        // Strips "Command" from the type name, so PlaceCommand is logged as "Place".
        entry["cmd"] = c.GetType().Name.Replace("Command", "");
        entry["ok"] = ok;
        entry["msg"] = message;
        // Only these command types add their own fields; any other type keeps just player, cmd, ok
        // and msg.
        switch (c)
        {
            case PlaceCommand p:
                entry["unit"] = p.UnitId; entry["x"] = p.X; entry["y"] = p.Y; entry["facing"] = p.Facing.ToString();
                break;
            case SetCommonSlotCommand s: entry["slot"] = s.Slot; entry["unit"] = s.UnitId; break;
            case ChooseElementCommand e: entry["element"] = e.Element.ToString(); break;
            case UnlockThirdSlotCommand u: entry["element"] = u.Element.ToString(); break;
            case SetElementSlotCommand es: entry["element"] = es.Element.ToString(); entry["slot"] = es.Slot; entry["unit"] = es.UnitId; break;
        }
        Add(entry);
    }

    /// <summary>
    /// Turns each recognised event into an entry; event types not listed in the switch are ignored.
    /// </summary>
    public void Tick(World w, IEnumerable<SimEvent> events)
    {
        foreach (var e in events)
        {
            switch (e)
            {
                case ScenarioStageEvent stage:
                    var objective = Entry(w, "objective");
                    objective["scenario"] = stage.Scenario; objective["stage"] = stage.Stage; objective["index"] = stage.Index;
                    Add(objective);
                    break;
                case StructurePlacedEvent sp:
                    // The structure is looked up by id; if the world does not return it, no placed
                    // entry is written.
                    if (w.GetStructure(sp.StructureId) is { } placed)
                        Add(new Dictionary<string, object>
                        {
                            ["t"] = Round(w.Time), ["tick"] = w.Tick, ["type"] = "placed", ["player"] = placed.Owner,
                            ["unit"] = placed.Def.Id, ["id"] = placed.Id, ["x"] = placed.X, ["y"] = placed.Y,
                            ["facing"] = placed.Facing.ToString()
                        });
                    break;
                case StructureDestroyedEvent sd:
                    // Built only from fields carried by the event itself, with no world lookup.
                    Add(new Dictionary<string, object>
                    {
                        ["t"] = Round(w.Time), ["tick"] = w.Tick, ["type"] = "destroyed", ["player"] = sd.Owner,
                        ["unit"] = sd.DefId, ["id"] = sd.StructureId, ["refund"] = Round(sd.Refund), ["killed"] = sd.Killed
                    });
                    break;
                case NodeSpawnedEvent ns:
                    if (w.GetNode(ns.NodeId) is { } node)
                        Add(new Dictionary<string, object>
                        {
                            ["t"] = Round(w.Time), ["tick"] = w.Tick, ["type"] = "node", ["id"] = node.Id,
                            ["x"] = node.X, ["y"] = node.Y, ["amount"] = node.Amount
                        });
                    break;
                case PlayerEliminatedEvent pe:
                    Add(new Dictionary<string, object> { ["t"] = Round(w.Time), ["tick"] = w.Tick, ["type"] = "eliminated", ["player"] = pe.PlayerId });
                    break;
                case GameOverEvent go:
                    var over = Entry(w, "gameover"); over["winningTeam"] = go.WinningTeam; Add(over);
                    // Captures the final state right after the gameover entry, apart from the
                    // interval timer.
                    Snapshot(w);
                    break;
            }
        }
        // The 1e-9 slack lets accumulated floating time such as 14.9999999999 count as reaching
        // 15. If time jumps past several intervals in one call, the threshold advances by one
        // interval only, so the following calls keep snapshotting until it catches up.
        if (w.Time + 1e-9 >= _nextSnapshot) { Snapshot(w); _nextSnapshot += _snapshotSeconds; }
    }

    public void Snapshot(World w)
    {
        var data = w.Data;
        // Converts per-pulse income to per-minute: with PulseSeconds 5 there are 12 pulses a
        // minute, so a last pulse of 8 flux is logged as 96.
        double perMinute = 60.0 / data.Balance.Economy.PulseSeconds;
        var entry = Entry(w, "snapshot");
        entry["players"] = w.Players.Select(p =>
        {
            // Live structures owned by the player, without the Nodejack role; they feed the
            // structure count and both value totals.
            var mine = w.Structures.Where(s => !s.Dead && s.Owner == p.Id && s.Def.Role != InfraRole.Nodejack).ToList();
            return new Dictionary<string, object>
            {
                ["id"] = p.Id,
                ["flux"] = Round(p.Flux), ["incomePerMin"] = Round(p.LastPulseIncome * perMinute),
                ["gained"] = Round(p.Stats.FluxGained), ["spent"] = Round(p.Stats.FluxSpent),
                ["combatPlaced"] = p.Stats.CombatPlaced, ["infraPlaced"] = p.Stats.InfraPlaced, ["lost"] = p.Stats.UnitsLost,
                ["combatValue"] = Round(mine.Where(s => s.Def.Category != UnitCategory.Infrastructure).Sum(s => data.CostOf(s.Def))),
                ["infraValue"] = Round(mine.Where(s => s.Def.Category == UnitCategory.Infrastructure).Sum(s => data.CostOf(s.Def))),
                ["structures"] = mine.Count, ["eliminated"] = p.Eliminated,
                ["elements"] = p.Tech.Elements.Select(t => t.Element.ToString()).ToList(),
                ["damage"] = p.Stats.DamageByUnit(data).ToDictionary(x => x.Key, x => new { total = Round(x.Value.Dmg), layer = Round(x.Value.Flux) }),
                ["coreDamage"] = p.Stats.CoreDamageByUnit(data).ToDictionary(x => x.Key, x => Round(x.Value)),
                ["antiAir"] = p.Stats.AirDamageBy.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => new { total = Round(x.Value.Hp), hits = x.Value.Downed }),
                ["negated"] = p.Stats.NegatedBy.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => new { total = Round(x.Value.Immune), hits = Round(x.Value.Shielded) }),
                ["towers"] = p.Stats.TowerDamageBy.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => new { invested = Round(x.Value.Taken), destroyed = Round(x.Value.Intercepted) }),
            };
        }).ToList();
        Add(entry);
    }

    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName gives an empty string for a bare file name, so no directory is created
        // for a file in the current directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Replaces any existing file; the in-memory lines are kept, so Save can be called again
        // later.
        File.WriteAllLines(path, _lines);
        Saved = true;
    }

    /// <summary>
    /// Common header for most entries: time rounded to two decimals, integer tick and entry type.
    /// </summary>
    private static Dictionary<string, object> Entry(World w, string type) => new()
    { ["t"] = Round(w.Time), ["tick"] = w.Tick, ["type"] = type };
    private void Add(Dictionary<string, object> e) => _lines.Add(JsonSerializer.Serialize(e));
    /// <summary>
    /// Two decimals keep logged numbers short, e.g. 3.14159 becomes 3.14.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 2);
}
