/*
 * Runs a scripted mission on top of a Simulation. Create validates a ScenarioDefinition, builds
 * the simulation and its starting state, and registers this runtime. The simulation then calls
 * AfterTick with each tick's events. AfterTick advances meters and markers, records completed
 * structures, counts Held time, turns trigger conditions into timed actions, runs the actions that
 * are due, and then checks failure, bonus and required objectives to finish the mission or enter
 * the next stage. Conditions measure progress as differences from Mark snapshots taken at mission
 * start and at each stage entry. Whenever permissions, zones, income or markers change, PushPolicy
 * republishes the world's whole ScenarioPolicy.
 */
using System.Text.Json;

namespace Seldera.Sim.Scenarios;

/// <summary>Hand-authored C# scenario with typed timed conditions and actions on core events.</summary>
public sealed class ScenarioRuntime
{
    public ScenarioDefinition Definition { get; }
    public int StageIndex { get; private set; }
    /// <summary>
    /// Clamps the index to the last stage, so an index at or past the end still resolves. With
    /// three stages, an index of 3 yields stage 2.
    /// </summary>
    public ScenarioStage Stage => Definition.Stages[Math.Min(StageIndex, Definition.Stages.Count - 1)];
    /// <summary>
    /// Read from the stage-entry snapshot that EnterStage takes, not stored separately.
    /// </summary>
    public double StageStartedAt => _stage.Time;
    public string Message { get; private set; } = "";
    public bool Complete { get; private set; }
    public bool Failed { get; private set; }
    public bool Finished => Complete || Failed;
    public string Outcome { get; private set; } = "";
    public string? Debrief { get; private set; }
    public ScenarioPoint? Focus { get; private set; }
    public int FocusCount { get; private set; }
    /// <summary>
    /// Incremented on stage entry, on finishing, and on messages, focus, comms, unlocks, zone
    /// changes and every handled feature action.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// Seeded from AllowedUnits and only ever grown, by a stage's UnlockUnits and by Unlock
    /// actions.
    /// </summary>
    private readonly HashSet<string> _allowed;
    /// <summary>
    /// Seeded from LockedUnits and only ever shrunk, because every unlock removes entries from it.
    /// </summary>
    private readonly HashSet<string> _locked;
    /// <summary>
    /// Maps tags to structure ids. The tags are core:N for each seat, spawn tags, reinforcement:N,
    /// and objective tags bound when a tagged Built objective's structure completes. Entries are
    /// never rebound, and Spawn throws on a tag it has already seen.
    /// </summary>
    private readonly Dictionary<string, int> _tags = new();
    /// <summary>
    /// Every completed structure, in completion order. Built conditions skip the first Mark.Built
    /// entries so they count only completions since a snapshot.
    /// </summary>
    private readonly List<(int Player, string Unit, int X, int Y)> _built = new();
    /// <summary>
    /// Queued actions paired with the world time at which they fall due. RunActions removes each
    /// one as it processes it.
    /// </summary>
    private readonly List<(ScenarioAction Action, double At)> _pending = [];
    /// <summary>
    /// Tags of AttemptBuild spawns that placement rejected with EnemyIsland at least once. The set
    /// is never cleared.
    /// </summary>
    private readonly HashSet<string> _denied = [];
    /// <summary>
    /// Ids of spawned structures flagged WarningGlow, published to the policy as WarningUnits.
    /// </summary>
    private readonly HashSet<int> _warnings = [];
    /// <summary>
    /// The current stage's waves, each with its next due time. EnterStage clears and rebuilds this
    /// list.
    /// </summary>
    private readonly List<(ScenarioWave Wave, double At)> _waves = [];
    /// <summary>
    /// Zones added by AddBuildZone. They outlive stage changes until RemoveBuildZone drops them by
    /// id.
    /// </summary>
    private readonly List<ScenarioBuildZone> _zones = [];
    private readonly HashSet<int> _dormant = [];
    /// <summary>
    /// Per-seat income set by SetIncome. In PushPolicy it takes priority over PlayerRules income.
    /// </summary>
    private readonly Dictionary<int, double> _income = new();
    /// <summary>
    /// Last fire time per trigger id. The mere presence of a key is what TriggerFired counts.
    /// </summary>
    private readonly Dictionary<string, double> _fired = new();
    /// <summary>
    /// Whether each trigger's conditions held at its last evaluation. Rising and Falling edges
    /// compare against this value.
    /// </summary>
    private readonly Dictionary<string, bool> _triggerHolds = new();
    /// <summary>
    /// Keys of the form stageId:index for optional objectives that have held at least once.
    /// </summary>
    private readonly HashSet<string> _bonus = [];
    /// <summary>
    /// Current meter values, always clamped to between 0 and each meter's Maximum.
    /// </summary>
    private readonly Dictionary<string, double> _meters = new();
    private readonly Dictionary<string, ScenarioMarkerState> _markers = new();
    /// <summary>
    /// Harvest counts per player and tile, filled by RecordHarvest and read by Sampled conditions.
    /// </summary>
    private readonly Dictionary<(int Player, int X, int Y), int> _samples = new();
    /// <summary>
    /// World time of the last qualifying shot per structure id, read by EngagedCount.
    /// </summary>
    private readonly Dictionary<int, double> _lastShot = new();
    private readonly HashSet<int> _collateralObjectives = [];
    /// <summary>
    /// World time up to which meters have been integrated.
    /// </summary>
    private double _featureTime;
    /// <summary>
    /// Seconds accumulated per Held condition in the current stage, keyed by the condition itself.
    /// EnterStage clears it.
    /// </summary>
    private readonly Dictionary<ScenarioCondition, double> _held = new();
    /// <summary>
    /// World time of the last CountHeld run, so each run adds only the time since then.
    /// </summary>
    private double _heldAt;
    private readonly List<ScenarioCommsCue> _comms = [];
    private readonly Simulation _sim;
    /// <summary>
    /// Time at which OpenSecondElement ran. When set, it replaces the definition's
    /// SecondElementSeconds in PushPolicy.
    /// </summary>
    private double? _secondElementAt;
    /// <summary>
    /// Set by a NextStage action and consumed in AfterTick, after this tick's actions have run.
    /// </summary>
    private bool _advance;
    /// <summary>
    /// Snapshots taken at mission start and at entry to the current stage. Conditions subtract
    /// these to measure progress since then.
    /// </summary>
    private Mark _mission, _stage;
    /// <summary>
    /// Incremented for each reinforcement, giving unique reinforcement:N tags. It doubles as the
    /// count of reinforcements placed.
    /// </summary>
    private int _waveSerial;
    public int ReinforcementsPlaced => _waveSerial;

    private World W => _sim.World;

    public IReadOnlyDictionary<string, int> Tags => _tags;
    public IReadOnlyList<ScenarioCommsCue> Comms => _comms;
    public IReadOnlyDictionary<string, double> Meters => _meters;
    public IReadOnlyCollection<ScenarioMarkerState> Markers => _markers.Values;
    /// <summary>
    /// Adds one harvest for a player at a tile. For example, three calls for (1, 4, 7) make Sampled
    /// on that player and point count 3.
    /// </summary>
    internal void RecordHarvest(int player, int x, int y)
    { var k = (player, x, y); _samples[k] = _samples.GetValueOrDefault(k) + 1; }

    /// <summary>
    /// Copies the meter, marker, sample, shot and collateral state for Clone. The copy resumes
    /// meter integration from the same _featureTime.
    /// </summary>
    private void CloneFeatures(ScenarioRuntime copy)
    {
        copy._featureTime = _featureTime;
        foreach (var (id, value) in _meters) copy._meters.Add(id, value);
        foreach (var (id, marker) in _markers) copy._markers.Add(id, marker);
        foreach (var (k, c) in _samples) copy._samples.Add(k, c);
        foreach (var (id, time) in _lastShot) copy._lastShot.Add(id, time);
        copy._collateralObjectives.UnionWith(_collateralObjectives);
    }

    /// <summary>
    /// Runs first in each AfterTick. It stamps weapon shots, integrates meter rates over the time
    /// since the last call, and drops expired markers.
    /// </summary>
    private void UpdateFeatures(IEnumerable<SimEvent> events)
    {
        foreach (var ev in events)
            if (ev is ShotEvent shot && !shot.Visual.EndsWith(":split") && W.GetStructure(shot.SourceId)?.Def.Weapon != null) _lastShot[shot.SourceId] = W.Time;
        // Elapsed time is taken once, so every meter advances over the same interval.
        var elapsed = W.Time - _featureTime; _featureTime = W.Time;
        // Sums the rates whose When conditions all hold against the mission snapshot; a rate with
        // an empty When always applies. For example, value 10 with rates +2 and -0.5 both active
        // over 0.5 s gives 10 + 0.5 × 1.5 = 10.75, clamped to the range 0 to Maximum.
        foreach (var meter in Definition.Meters)
            _meters[meter.Id] = Math.Clamp(_meters[meter.Id] + elapsed * meter.Rates.Where(r => r.When.All(c => Holds(c, _mission))).Sum(r => r.Rate), 0, meter.Maximum);
        // A marker expires on the first tick at or after its ExpiresAt. Markers with infinite
        // expiry stay until removed.
        var dead = _markers.Where(m => m.Value.ExpiresAt <= W.Time).Select(m => m.Key).ToArray();
        foreach (var id in dead) _markers.Remove(id);
        // Expired markers may have carried reserved areas, so the policy's build zones are
        // rebuilt.
        if (dead.Length > 0) PushPolicy();
    }

    /// <summary>
    /// Expects a non-null Point. ValidateFeatures rejects a Sampled condition without a valid
    /// point.
    /// </summary>
    private int SampleCount(ScenarioCondition c)
        => _samples.GetValueOrDefault((c.Player, c.Point!.X, c.Point.Y));

    /// <summary>
    /// Counts live, completed, armed structures of the player inside the optional area that fired
    /// within the last c.Seconds. With Seconds 5, a shot 3 s ago counts and one 6 s ago does not.
    /// </summary>
    private int EngagedCount(ScenarioCondition c) => W.Structures.Count(s =>
        !s.Dead && s.Completed && s.Owner == c.Player && s.Def.Weapon != null &&
        (c.Area == null || c.Area.Contains(s.X, s.Y)) && _lastShot.TryGetValue(s.Id, out var time) &&
        W.Time - time <= c.Seconds);

    /// <summary>
    /// Handles the meter, marker, withdraw and area-damage kinds and returns true. Any other kind
    /// returns false and falls through to RunActions' main switch.
    /// </summary>
    private bool FeatureAction(ScenarioAction a)
    {
        switch (a.Kind)
        {
            case ScenarioActionKind.Withdraw:
                // Player is guaranteed for Withdraw by Validate. The seat becomes dormant before
                // its structures are destroyed.
                var owner = a.Player!.Value; _dormant.Add(owner);
                // Sorting on a bool puts non-core structures first and the core last, and the Id
                // tie-break fixes the order. ToArray snapshots the list before destruction changes
                // it.
                foreach (var structure in W.Structures.Where(s => !s.Dead && s.Owner == owner)
                    .OrderBy(s => s.Def.Category == UnitCategory.Core).ThenBy(s => s.Id).ToArray()) Combat.DestroyStructure(W, structure, false);
                foreach (var flyer in W.Flyers.Where(f => !f.Dead && f.Owner == owner))
                { flyer.Dead = true; W.Events.Add(new FlyerDestroyedEvent(flyer.Id, flyer.Def.Id, flyer.Pos, false)); }
                // Projectiles owned by the seat are only flagged dead. Nothing is raised for them,
                // unlike flyers.
                foreach (var shot in W.Projectiles.Where(p => p.Owner == owner)) shot.Dead = true;
                return true;
            case ScenarioActionKind.AdjustMeter:
                // First cannot miss here, because ValidateFeatures rejects AdjustMeter on an
                // unknown meter. The result is clamped to the range 0 to Maximum.
                var meter = Definition.Meters.First(m => m.Id == a.Target);
                _meters[a.Target] = Math.Clamp(_meters[a.Target] + a.Amount, 0, meter.Maximum);
                return true;
            case ScenarioActionKind.AddMarker:
                var marker = a.Marker!;
                // A positive Seconds sets an expiry; for example, 20 s at time 100 expires at 120.
                // Zero makes the marker permanent. The same id replaces an existing marker.
                _markers[marker.Id] = new ScenarioMarkerState(marker, marker.Seconds > 0 ? W.Time + marker.Seconds : double.PositiveInfinity);
                PushPolicy(); return true;
            case ScenarioActionKind.RemoveMarker:
                // Removing an unknown id does nothing, but the policy is still republished.
                _markers.Remove(a.Target); PushPolicy(); return true;
            case ScenarioActionKind.AreaDamage:
                // A null Player hits every owner. The distance is measured from each structure's
                // rectangle to the point's centre, and ToArray fixes the target set before damage
                // is applied.
                foreach (var s in W.Structures.Where(s => !s.Dead && (a.Player is not { } p || s.Owner == p)
                    && s.Rect.DistanceTo(a.Point!.Center) <= a.Radius).ToArray())
                    Combat.ApplyDamage(W, s, a.Amount);
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Private. Only Create and Clone build instances, and both fill the remaining state
    /// themselves.
    /// </summary>
    private ScenarioRuntime(Simulation sim, ScenarioDefinition definition)
    {
        _sim = sim;
        Definition = definition;
        _allowed = [.. definition.AllowedUnits];
        _locked = [.. definition.LockedUnits];
    }

    /// <summary>
    /// Builds a runtime bound to another simulation with the same definition and a copy of every
    /// piece of mutable state. The collections are new, so later changes to either runtime stay
    /// separate.
    /// </summary>
    internal ScenarioRuntime Clone(Simulation sim)
    {
        var copy = new ScenarioRuntime(sim, Definition)
        {
            StageIndex = StageIndex, Message = Message, Outcome = Outcome, Debrief = Debrief,
            _advance = _advance, Focus = Focus, FocusCount = FocusCount, Complete = Complete, Failed = Failed,
            Revision = Revision, _waveSerial = _waveSerial,
            _secondElementAt = _secondElementAt, _mission = _mission, _stage = _stage, _heldAt = _heldAt,
        };
        foreach (var (condition, time) in _held) copy._held.Add(condition, time);
        foreach (var (k, v) in _tags) copy._tags.Add(k, v);
        copy._built.AddRange(_built);
        copy._pending.AddRange(_pending);
        copy._denied.UnionWith(_denied);
        // The constructor already seeded _allowed from the definition, and the runtime only adds
        // to it, so a union reproduces the source set.
        copy._allowed.UnionWith(_allowed);
        // _locked only shrinks at runtime, so the constructor's seed would bring back units
        // already unlocked. The set is cleared before the union.
        copy._locked.Clear(); copy._locked.UnionWith(_locked);
        copy._waves.AddRange(_waves);
        copy._comms.AddRange(_comms);
        copy._warnings.UnionWith(_warnings);
        copy._zones.AddRange(_zones);
        copy._dormant.UnionWith(_dormant);
        foreach (var (player, income) in _income) copy._income.Add(player, income);
        foreach (var (id, time) in _fired) copy._fired.Add(id, time);
        foreach (var (id, held) in _triggerHolds) copy._triggerHolds.Add(id, held);
        copy._bonus.UnionWith(_bonus);
        CloneFeatures(copy);
        return copy;
    }

    /// <summary>
    /// Validates the definition, then builds a simulation and its runtime. The order matters:
    /// meters and players are set up, dormant agents marked, the mission snapshot taken and
    /// scripted structures spawned, and only then is the first stage entered.
    /// </summary>
    public static Simulation Create(GameData data, ScenarioDefinition definition, MapLayout? layout = null)
    {
        Validate(data, definition);
        // The layout comes from the explicit argument first, then from the definition's map built
        // with the seed, then from a generated map when MapSize is given. Otherwise it stays null.
        layout ??= definition.Map?.Build(definition.Setup.Seed)
            ?? (definition.MapSize is null ? null : MapGenerator.Generate(data.Balance.Map, definition.Setup.Players.Count, definition.Setup.Seed, definition.MapSize));
        var sim = new Simulation(data, definition.Setup, layout);
        var runtime = new ScenarioRuntime(sim, definition) { Debrief = definition.Presentation.Debrief };
        foreach (var meter in definition.Meters) runtime._meters.Add(meter.Id, meter.Initial);
        sim.SetScenario(runtime);
        var world = sim.World;
        // Overrides resource amounts only for authored nodes with an Amount that match a world
        // node exactly by coordinates. Other nodes are left alone.
        foreach (var node in definition.Map?.Nodes.Where(n => n.Amount.HasValue) ?? Enumerable.Empty<ScenarioPoint>())
        {
            var resource = world.Nodes.FirstOrDefault(n => n.X == node.X && n.Y == node.Y);
            if (resource != null) resource.Initial = resource.Amount = node.Amount!.Value;
        }
        foreach (var p in world.Players)
        {
            // A seat's own StartingFlux wins over the scenario-wide StartingFlux.
            p.Flux = definition.PlayerRules.GetValueOrDefault(p.Id)?.StartingFlux ?? definition.StartingFlux;
            runtime._tags.Add($"core:{p.Id}", p.CoreId);
            var coreHp = definition.PlayerRules.GetValueOrDefault(p.Id)?.CoreHp;
            // CoreHp is in points. With CoreHp 50 and HpPerPoint 10, the core's MaxHp and Hp both
            // become 500.
            if (coreHp is { } hp && world.GetStructure(p.CoreId) is { } core) core.MaxHp = core.Hp = hp * data.Balance.Scales.HpPerPoint;
            if (definition.StartingElements.TryGetValue(p.Id, out var elements))
            {
                foreach (var element in elements) p.Tech.Elements.Add(new ElementTech { Element = element });
                // FillEmptySlots runs after the elements are added, so the new elements are
                // considered.
                TechRules.FillEmptySlots(world, p);
            }
        }
        foreach (var agent in definition.Agents.Where(a => a.Dormant)) runtime._dormant.Add(agent.Player);
        // The mission snapshot is taken before the scripted spawns and before stage entry.
        // Mission-scope counts therefore start from this moment.
        runtime._mission = runtime.MarkNow();
        // Not adaptive: any scripted structure that does not fit exactly where authored throws.
        foreach (var spawn in definition.Structures) runtime.Spawn(spawn, construct: spawn.Construct);
        // Enters stage 0, which queues and runs its due OnEnter actions, spawns initial waves and
        // publishes the policy.
        runtime.EnterStage();
        return sim;
    }

    /// <summary>
    /// Rejects the definition by throwing InvalidDataException at the first problem found. It
    /// changes nothing, so a definition that passes can be run without these checks repeating.
    /// </summary>
    private static void Validate(GameData data, ScenarioDefinition d)
    {
        if (string.IsNullOrWhiteSpace(d.Id) || string.IsNullOrWhiteSpace(d.Title) || d.Stages.Count == 0)
            throw new InvalidDataException("A scenario needs an id, title and at least one stage.");
        var seats = d.Setup.Players.Count;
        // A seat index is valid from 0 up to one less than the number of setup players.
        bool validSeat(int player) => player >= 0 && player < seats;
        if (!validSeat(d.Player) || seats < 2) throw new InvalidDataException("Scenario player/setup is invalid.");
        // At least one seat must be on a team other than the scenario player's. Finish relies on
        // this when picking a winning team on failure.
        if (d.Setup.Players.All(p => p.Team == d.Setup.Players[d.Player].Team))
            throw new InvalidDataException("A scenario needs opposing teams.");
        // The negated form also rejects NaN, because every comparison with NaN is false.
        if (!double.IsFinite(d.CrystalRate) || d.CrystalRate < 0) throw new InvalidDataException("A scenario's crystal rate must be 0 or more.");
        foreach (var (player, elements) in d.StartingElements)
        {
            // Each seat's starting list must be defined elements, without repeats, and no longer
            // than MaxElements.
            if (!validSeat(player) || elements.Count > data.Balance.Tech.MaxElements || elements.Distinct().Count() != elements.Count
                || elements.Any(e => !Enum.IsDefined(e)))
                throw new InvalidDataException("Invalid starting elements.");
        }
        // AI agents may not sit on the scenario player's seat, and each seat may have at most one
        // agent.
        if (d.Agents.Any(a => !validSeat(a.Player) || a.Player == d.Player || a.Elements.Any(e => !Enum.IsDefined(e)) || a.MaxElements is < 0)
            || d.Agents.Select(a => a.Player).Distinct().Count() != d.Agents.Count)
            throw new InvalidDataException("Invalid campaign AI seat.");
        foreach (var (player, rule) in d.PlayerRules)
            if (!validSeat(player) || rule.StartingFlux is < 0 || rule.Income is < 0 || rule.CoreIncome is < 0 || rule.MaxElements is < 0
                || rule.CoreHp is { } coreHp && (!double.IsFinite(coreHp) || coreHp <= 0) || rule.Limits.Any(l => !data.Units.ContainsKey(l.Key) || l.Value < 0))
                throw new InvalidDataException($"Invalid rules for seat {player}.");
        if (d.Veteran.Levels < 0 || d.Veteran.Income <= 0 || !double.IsFinite(d.Veteran.Income))
            throw new InvalidDataException("Invalid Veteran settings.");
        // All on an empty list is true, so a stage with no objectives at all is rejected along
        // with one whose objectives are all optional.
        if (d.Stages.Any(s => s.Objectives.All(o => o.Optional)) || d.Stages.Select(s => s.Id).Distinct().Count() != d.Stages.Count)
            throw new InvalidDataException("Scenario stages need unique ids and at least one required objective.");
        // Actions come from stage OnEnter lists and trigger action lists. The later action, spawn,
        // zone and tag checks cover only these.
        var actions = d.Stages.SelectMany(s => s.OnEnter).Concat(d.Triggers.SelectMany(t => t.Actions)).ToList();
        var presentation = d.Presentation;
        foreach (var conversation in presentation.Dialogues.Values)
            if (!Enum.IsDefined(conversation.Mode) || conversation.Lines.Count == 0
                || conversation.RepeatGroup is { } g && string.IsNullOrWhiteSpace(g)
                || conversation.RepeatConversations.Any(id => !presentation.Dialogues.ContainsKey(id))
                || conversation.Lines.Any(l => string.IsNullOrWhiteSpace(l.Text) || !presentation.Characters.ContainsKey(l.Speaker)
                    || l.OnReaching is { } r && (string.IsNullOrWhiteSpace(r.Section) || r.Count <= 0)))
                throw new InvalidDataException("Invalid campaign conversation or speaker.");
        // Opening, Debrief, stage hints and AfterDebrief entries may be null and are then skipped,
        // but any that are named must exist.
        foreach (var id in new[] { presentation.Opening, presentation.Debrief }.Concat(d.Stages.Select(s => s.HintConversation))
            .Concat(presentation.AfterDebrief).OfType<string>())
            if (!presentation.Dialogues.ContainsKey(id)) throw new InvalidDataException($"Unknown campaign conversation '{id}'.");
        // Every structure that can ever be placed by script: the definition's own, plus those
        // named by Spawn and AttemptBuild actions.
        var spawns = d.Structures.Concat(actions.Where(a => a.Kind is ScenarioActionKind.Spawn or ScenarioActionKind.AttemptBuild).Select(a => a.Structure!)).ToList();
        foreach (var select in presentation.Dialogues.Values.SelectMany(c => c.Lines.Select(l => l.Select).Prepend(c.Select)).OfType<string>())
            if (!spawns.Any(s => s.Tag == select)
                && !(select.StartsWith("core:") && int.TryParse(select[5..], out var owner) && validSeat(owner)))
                throw new InvalidDataException($"Campaign conversation selects unknown structure '{select}'.");
        if (d.Stages.SelectMany(s => s.Suggestions).Any(h => !data.Units.ContainsKey(h.Unit) || !Enum.IsDefined(h.Facing)))
            throw new InvalidDataException("Invalid suggested position.");
        foreach (var a in actions)
        {
            // Checks that apply to every action: a defined kind, a delay that is not negative, and
            // a valid seat when one is given.
            if (!Enum.IsDefined(a.Kind) || a.DelaySeconds < 0 || a.Player is { } bad && !validSeat(bad))
                throw new InvalidDataException("Invalid scenario action.");
            // Each kind must carry what it acts on. For example, Wake, Sleep and Withdraw need a
            // Player, and SetIncome's negated test also rejects NaN. A Win conversation is
            // optional, but when named it must exist.
            if (a.Kind == ScenarioActionKind.GrantElement && !(a.Element is { } e && Enum.IsDefined(e))
                || a.Kind is ScenarioActionKind.Wake or ScenarioActionKind.Sleep or ScenarioActionKind.Withdraw && a.Player is null
                || a.Kind == ScenarioActionKind.AddBuildZone && a.Zone is null
                || a.Kind == ScenarioActionKind.RemoveBuildZone && string.IsNullOrWhiteSpace(a.Target)
                || a.Kind is ScenarioActionKind.SpawnCrystal or ScenarioActionKind.Focus or ScenarioActionKind.RemoveCrystal && a.Point is null
                || a.Kind == ScenarioActionKind.SetIncome && !(a.Amount >= 0)
                || a.Kind == ScenarioActionKind.Unlock && (a.Units.Count == 0 || a.Units.Any(u => !data.Units.ContainsKey(u)))
                || a.Kind == ScenarioActionKind.Comms && !presentation.Dialogues.ContainsKey(a.Conversation)
                || a.Kind == ScenarioActionKind.Win && a.Conversation.Length > 0 && !presentation.Dialogues.ContainsKey(a.Conversation))
                throw new InvalidDataException($"Scenario action {a.Kind} is missing what it acts on.");
        }
        // Multipliers must be finite and positive, and InitialCooldown must be finite and not
        // negative.
        foreach (var s in spawns)
            if (!data.Units.ContainsKey(s.Unit) || !validSeat(s.Player) || !Enum.IsDefined(s.Facing) || string.IsNullOrWhiteSpace(s.Tag)
                || !double.IsFinite(s.DamageMultiplier) || s.DamageMultiplier <= 0 || !double.IsFinite(s.HpMultiplier) || s.HpMultiplier <= 0
                || !double.IsFinite(s.InitialCooldown) || s.InitialCooldown < 0)
                throw new InvalidDataException($"Invalid scenario structure '{s.Tag}'.");
        // Collateral objectives must have no weapon, no infrastructure role and not be a core.
        foreach (var c in spawns.Where(s => s.CollateralObjective))
            if (data.Units[c.Unit].Weapon != null || data.Units[c.Unit].Role != InfraRole.None || data.Units[c.Unit].Category == UnitCategory.Core)
                throw new InvalidDataException("A collateral objective must be a noncombat structure without income or island control.");
        foreach (var stage in d.Stages) if (stage.RubbleSeconds is { } r && (r < 0 || !double.IsFinite(r)))
            throw new InvalidDataException("Invalid scenario rubble duration.");
        // Zones from the definition, from stages and from AddBuildZone actions all need a positive
        // size and known units.
        var zones = d.BuildZones.Concat(d.Stages.SelectMany(s => s.BuildZones))
            .Concat(actions.Select(a => a.Zone).OfType<ScenarioBuildZone>()).ToList();
        foreach (var z in zones) if (z.Area.Width < 1 || z.Area.Height < 1
            || z.Player is { } bad && !validSeat(bad) || z.AllowedUnits.Any(u => !data.Units.ContainsKey(u))
            || z.RequiresUnit != null && !data.Units.ContainsKey(z.RequiresUnit))
            throw new InvalidDataException("Invalid scenario build zone.");
        // Runtime reinforcement tags are generated later and are not part of this uniqueness
        // check.
        if (spawns.Select(s => s.Tag).Distinct().Count() != spawns.Count)
            throw new InvalidDataException("Scenario structure tags must be unique.");
        // Objective tags may only sit on Built objectives, including nested ones, must be unique,
        // and must not reuse a spawn tag. AfterTick binds them to the first matching completed
        // structure.
        var trackedConditions = d.Stages.SelectMany(s => Flatten(s.Objectives)).ToList();
        var objectiveTags = trackedConditions.Select(o => o.Tag).OfType<string>().ToList();
        if (trackedConditions.Any(o => o.Tag != null && (o.Kind != ScenarioConditionKind.Built || string.IsNullOrWhiteSpace(o.Tag)))
            || objectiveTags.Distinct().Count() != objectiveTags.Count || objectiveTags.Any(t => spawns.Any(s => s.Tag == t)))
            throw new InvalidDataException("Objective tags go on a stage's Built objectives, and must be unique.");
        // The full set of names a Remove action or a Destroyed, DeniedBuild or HealthBelow
        // condition may reference.
        var tags = spawns.Select(s => s.Tag).Concat(objectiveTags)
            .Concat(Enumerable.Range(0, seats).Select(i => $"core:{i}")).ToHashSet();
        foreach (var r in actions.Where(a => a.Kind == ScenarioActionKind.Remove))
            if (!tags.Contains(r.Target!)) throw new InvalidDataException($"Unknown action target '{r.Target}'.");
        foreach (var id in d.AllowedUnits.Concat(d.LockedUnits).Concat(d.Stages.SelectMany(s => s.UnlockUnits))
            .Concat(d.Stages.SelectMany(s => s.Suggestions).Select(s => s.Unit)))
            if (!data.Units.ContainsKey(id)) throw new InvalidDataException($"Unknown scenario unit '{id}'.");
        // Repeating triggers need a positive interval, and the negated test rejects NaN. A trigger
        // bound to a stage must name a stage that exists.
        if (d.Triggers.Any(t => string.IsNullOrWhiteSpace(t.Id) || !Enum.IsDefined(t.Edge) || t.When.Count == 0
            || t.Actions.Count == 0 || t.Repeat && !(t.IntervalSeconds > 0) || t.Stage is { } s && d.Stages.All(stage => stage.Id != s))
            || d.Triggers.Select(t => t.Id).Distinct().Count() != d.Triggers.Count)
            throw new InvalidDataException("Scenario triggers need unique ids, conditions, actions, a known stage and (when repeating) an interval.");
        // Gathers stage objectives and failures, mission failures, trigger conditions, and every
        // action's If and Unless. ValidateCondition recurses into nested conditions itself.
        var conditions = d.Stages.SelectMany(s => s.Objectives.Concat(s.FailConditions))
            .Concat(d.FailConditions).Concat(d.Triggers.SelectMany(t => t.When))
            .Concat(actions.SelectMany(a => a.If.Concat(a.Unless))).ToList();
        foreach (var condition in conditions) ValidateCondition(data, condition, tags, seats);
        ValidateFeatures(data, d, conditions, tags, seats, actions);
        // Each wave needs a valid seat, at least one known unit, a positive interval and a
        // non-empty area.
        foreach (var wave in d.Stages.SelectMany(s => s.Waves))
            if (!validSeat(wave.Player) || wave.Units.Count == 0 || wave.Units.Any(u => !data.Units.ContainsKey(u))
                || wave.InitialCount < 0 || wave.IntervalSeconds <= 0 || wave.Area.Width < 1 || wave.Area.Height < 1)
                throw new InvalidDataException("Invalid scenario reinforcement wave.");
    }

    /// <summary>
    /// Pre-order flattening of each condition and its descendants. AnyOf(A, AllOf(B)) yields AnyOf,
    /// A, AllOf, B.
    /// </summary>
    private static IEnumerable<ScenarioCondition> Flatten(IEnumerable<ScenarioCondition> conditions)
        => conditions.SelectMany(c => new[] { c }.Concat(Flatten(c.Conditions)));

    /// <summary>
    /// Checks meters, the feature condition kinds, and numeric action fields. Meter rate conditions
    /// are validated here because they are not part of the list Validate builds.
    /// </summary>
    static void ValidateFeatures(GameData data, ScenarioDefinition d, IEnumerable<ScenarioCondition> conditions, HashSet<string> tags, int seats, List<ScenarioAction> actions)
    {
        if (d.Meters.Select(m => m.Id).Distinct().Count() != d.Meters.Count) throw new InvalidDataException("Duplicate mission meter.");
        foreach (var meter in d.Meters)
        {
            if (string.IsNullOrWhiteSpace(meter.Id) || string.IsNullOrWhiteSpace(meter.Label) || meter.Maximum <= 0 || !double.IsFinite(meter.Maximum)
                || !double.IsFinite(meter.Initial) || meter.Initial is < 0 || meter.Initial > meter.Maximum || meter.Rates.Any(r => !double.IsFinite(r.Rate)))
                throw new InvalidDataException("Invalid mission meter.");
            foreach (var c in meter.Rates.SelectMany(r => r.When)) ValidateCondition(data, c, tags, seats);
        }
        // Flattened, so nested conditions and meter-rate conditions are checked too. TriggerFired
        // with targets [t1, t1, t2] has two distinct ids, so a Count of 3 is rejected as
        // unattainable.
        foreach (var c in Flatten(conditions.Concat(d.Meters.SelectMany(m => m.Rates).SelectMany(r => r.When))))
        {
            if (c.Kind == ScenarioConditionKind.TriggerFired && (c.Targets.Count == 0 || c.Count > c.Targets.Distinct().Count()
                || c.Targets.Any(id => d.Triggers.All(t => t.Id != id)))) throw new InvalidDataException("TriggerFired needs known trigger IDs and an attainable count.");
            // Sampled and AreaDamage points go through ValidPoint, which checks only that
            // coordinates are not negative.
            if (c.Kind == ScenarioConditionKind.MeterAtLeast && (d.Meters.All(m => m.Id != c.Meter) || c.Amount < 0)
                || c.Kind == ScenarioConditionKind.Sampled && !ValidPoint(c.Point!) || c.Kind == ScenarioConditionKind.Engaged && c.Seconds <= 0)
                throw new InvalidDataException("Invalid mission feature condition.");
        }
        foreach (var a in actions)
        {
            // Every action, of any kind, needs finite delay, amount and radius.
            if (!double.IsFinite(a.DelaySeconds) || !double.IsFinite(a.Amount) || !double.IsFinite(a.Radius))
                throw new InvalidDataException("Non-finite mission action.");
            if (a.Kind == ScenarioActionKind.AdjustMeter && d.Meters.All(m => m.Id != a.Target) || a.Kind == ScenarioActionKind.AreaDamage
                && (!ValidPoint(a.Point!) || a.Radius <= 0 || a.Amount <= 0) || a.Kind == ScenarioActionKind.RemoveMarker && string.IsNullOrWhiteSpace(a.Target))
                throw new InvalidDataException("Invalid mission feature action.");
            if (a.Kind == ScenarioActionKind.AddMarker)
            { var m = a.Marker; if (m is null || string.IsNullOrWhiteSpace(m.Id) || !ValidPoint(m.Point!) || !double.IsFinite(m.Radius)
                || m.Radius <= 0 || !double.IsFinite(m.Seconds) || m.Seconds < 0 || m.ReservedArea is { } area && (area.X < 0 || area.Y < 0 || area.Width < 1 || area.Height < 1)) throw new InvalidDataException("Invalid mission marker."); }
        }
    }

    /// <summary>
    /// Applies to every condition, nested ones included. Player must be a valid seat and Count at
    /// least 1 even for kinds that ignore them.
    /// </summary>
    static void ValidateCondition(GameData data, ScenarioCondition condition, HashSet<string> tags, int seats)
    {
        if (!Enum.IsDefined(condition.Kind) || condition.Player < 0 || condition.Player >= seats || condition.Count < 1
            || condition.Seconds < 0 || !double.IsFinite(condition.Seconds)
            || !double.IsFinite(condition.Amount) || !double.IsFinite(condition.HealthFraction))
            throw new InvalidDataException("Invalid scenario objective.");
        // Built and Standing count structures by unit id, so that id must exist.
        if (condition.Kind is ScenarioConditionKind.Built or ScenarioConditionKind.Standing && !data.Units.ContainsKey(condition.Unit))
            throw new InvalidDataException("Unknown objective unit.");
        // These kinds resolve their targets through the runtime tag map, so every target must be a
        // tag Validate knows.
        if (condition.Kind is ScenarioConditionKind.Destroyed or ScenarioConditionKind.DeniedBuild or ScenarioConditionKind.HealthBelow
            && (condition.Targets.Count == 0 || condition.Targets.Any(t => !tags.Contains(t))))
            throw new InvalidDataException("Unknown objective target.");
        // Influence accepts either a point or an area. HasInfluence prefers the area when both are
        // given.
        if (condition.Kind is ScenarioConditionKind.Claimed or ScenarioConditionKind.ClearIsland && condition.Point == null
            || condition.Kind == ScenarioConditionKind.Influence && condition.Point == null && condition.Area == null)
            throw new InvalidDataException("Objective needs a map point or area.");
        if (condition.Kind == ScenarioConditionKind.Mined && !(condition.Amount > 0 && double.IsFinite(condition.Amount)))
            throw new InvalidDataException("A Mined objective needs a Flux amount.");
        if (condition.Kind == ScenarioConditionKind.HealthBelow && (condition.HealthFraction is < 0 or > 1))
            throw new InvalidDataException("Objective health fraction must be 0–1.");
        // The inner conditions are not required, and CountHeld treats an empty list as always
        // holding.
        if (condition.Kind == ScenarioConditionKind.Held && !(condition.Seconds > 0 && double.IsFinite(condition.Seconds)))
            throw new InvalidDataException("A Held condition needs its seconds.");
        if (condition.Kind is ScenarioConditionKind.AnyOf or ScenarioConditionKind.NoneOf or ScenarioConditionKind.AllOf)
        {
            if (condition.Conditions.Count == 0) throw new InvalidDataException($"{condition.Kind} needs conditions.");
            foreach (var inner in condition.Conditions) ValidateCondition(data, inner, tags, seats);
        }
    }

    /// <summary>
    /// Snapshot of time, completed-structure count, and per-player air kills, absorbed damage and
    /// mined Flux. Conditions subtract these values to count only what happened since.
    /// </summary>
    Mark MarkNow() => new(
        W.Time,
        _built.Count,
        W.Players.ToDictionary(p => p.Id, p => p.Stats.AirDamageBy.Values.Sum(v => v.Downed)),
        W.Players.ToDictionary(p => p.Id, Absorbed),
        W.Players.ToDictionary(p => p.Id, p => p.Stats.FluxMined));

    /// <summary>
    /// Damage that towers took plus damage negated through immunity or shields, used by
    /// TowerAbsorbed.
    /// </summary>
    static double Absorbed(Player p)
        => p.Stats.TowerDamageBy.Values.Sum(v => v.Taken) + p.Stats.NegatedBy.Values.Sum(v => v.Immune + v.Shielded);

    /// <summary>
    /// Snapshots first so stage timers start at entry, and resets Held time. It then applies
    /// unlocks and publishes the policy before running OnEnter actions, so those actions already
    /// see the new stage's zones and units.
    /// </summary>
    void EnterStage()
    {
        _stage = MarkNow();
        _held.Clear();
        _heldAt = W.Time;
        Message = "";
        // Unlocks are permanent: later stages keep them, because neither set is ever reset.
        _allowed.UnionWith(Stage.UnlockUnits);
        _locked.ExceptWith(Stage.UnlockUnits);
        PushPolicy();
        // Each OnEnter action is queued at entry time plus its delay. RunActions then runs only
        // those already due, so actions with a delay of 0 run now.
        foreach (var action in Stage.OnEnter) _pending.Add((action, W.Time + action.DelaySeconds));
        RunActions();
        _waves.Clear();
        foreach (var wave in Stage.Waves)
        {
            // A wave with InitialCount 2 and interval 30, entered at time 100, places up to two
            // units now and next falls due at 130. Placement can skip when the island or area does
            // not allow it.
            for (var i = 0; i < wave.InitialCount; i++) SpawnWaveUnit(wave);
            _waves.Add((wave, W.Time + wave.IntervalSeconds));
        }
        // Bumped after OnEnter actions and initial waves, and followed by a stage event carrying
        // the new index.
        Revision++;
        W.Events.Add(new ScenarioStageEvent(Definition.Id, Stage.Id, StageIndex));
    }

    /// <summary>
    /// Rebuilds the whole policy from current state instead of patching it. Every change to zones,
    /// markers, income, unlocks or the second element must call this to take effect.
    /// </summary>
    private void PushPolicy()
    {
        var seats = new Dictionary<int, ScenarioSeat>();
        foreach (var p in W.Players)
        {
            var rule = Definition.PlayerRules.GetValueOrDefault(p.Id);
            var agent = Definition.Agents.FirstOrDefault(a => a.Player == p.Id);
            // Income falls back from a SetIncome override to the seat rule, then to 1.
            // AllowTechnology takes the seat rule if present, else is true for every seat except
            // the scenario player, who gets the definition's flag.
            seats[p.Id] = new(_income.TryGetValue(p.Id, out var income) ? income : rule?.Income ?? 1,
                rule?.CoreIncome ?? 1, rule?.Limits ?? new(),
                rule?.MaxElements ?? agent?.MaxElements, rule?.AllowTechnology ?? p.Id != Definition.Player || Definition.AllowTechnology);
        }
        // An OpenSecondElement time wins. Otherwise a negative SecondElementSeconds means never
        // (infinity), a non-negative value is used as is, and an absent one stays null.
        var secondElement = _secondElementAt ?? (Definition.SecondElementSeconds is { } t
            ? t < 0 ? double.PositiveInfinity : t
            : (double?)null);
        // The zone list joins definition, stage and runtime zones, plus one zone per player for
        // every marker with a ReservedArea, labelled with the marker's label.
        W.ScenarioPolicy = new(Definition.Player, _allowed.ToHashSet(),
            Definition.AllowTechnology, Definition.AllowedUnits.Count > 0, Definition.RandomCrystals,
            [.. Definition.BuildZones, .. Stage.BuildZones, .. _zones, .. _markers.Values.Where(m => m.Definition.ReservedArea != null).SelectMany(m => W.Players.Select(p => new ScenarioBuildZone
            {
                Player = p.Id, Area = m.Definition.ReservedArea!, Message = m.Definition.Label
            }))], _warnings.ToHashSet())
        { SecondElementAt = secondElement, Seats = seats, LockedUnits = _locked.ToHashSet(),
          CrystalRate = Definition.CrystalRate, CollateralObjectives = _collateralObjectives.ToHashSet() };
    }

    /// <summary>True while a scored AI seat is withdrawn from play.</summary>
    public bool IsDormant(int player) => _dormant.Contains(player);

    /// <summary>
    /// True when a unit of this footprint can be placed with its top-left corner at x, y. For
    /// footprint 3 on a 64-wide map, x may be at most 61, and the centre tile (x+1, y+1) must be
    /// land.
    /// </summary>
    private bool FitsSpawn(UnitDef def, int x, int y)
    {
        var f = def.Footprint;
        if (x < 0 || y < 0 || x > W.Map.Width - f || y > W.Map.Height - f
            || !W.Map.IsLand(x + f / 2, y + f / 2)) return false;
        // A Nodejack must sit exactly on a node's own tile. Every other unit must avoid node tiles
        // entirely.
        if (def.Role == InfraRole.Nodejack && (W.NodeAtTile(x, y) is not { } node || node.X != x || node.Y != y)) return false;
        var water = 0;
        for (var dy = 0; dy < f; dy++) for (var dx = 0; dx < f; dx++)
        {
            // Every footprint tile must be unoccupied. Water tiles are tallied so a structure can
            // partly bridge a gap.
            if (W.Occupancy[W.Map.Index(x + dx, y + dy)] != 0 || def.Role != InfraRole.Nodejack && W.NodeAtTile(x + dx, y + dy) != null) return false;
            if (!W.Map.IsLand(x + dx, y + dy)) water++;
        }
        // At most MaxGapTiles(f) footprint tiles may be water, and the footprint may not overlap
        // rubble.
        return water <= W.Data.MaxGapTiles(f) && !W.RubbleOverlaps(new(x, y, x + f, y + f));
    }

    /// <summary>
    /// Places a scripted or reinforcement structure and binds its tag. Non-adaptive calls throw on
    /// a bad spot. Adaptive calls reuse an identical existing structure or search nearby, and
    /// return false when nothing fits so RunActions can retry.
    /// </summary>
    private bool Spawn(ScenarioSpawn spawn, bool adaptive = false, bool construct = false)
    {
        if (_tags.ContainsKey(spawn.Tag)) throw new InvalidDataException($"Duplicate scenario tag '{spawn.Tag}'.");
        var def = W.Data.Units[spawn.Unit];
        if (spawn.Label != null || spawn.DamageMultiplier != 1 || spawn.HpMultiplier != 1)
        {
            // A serialise-and-parse round trip builds a new UnitDef, so the label and multipliers
            // change only this structure's definition, not the shared unit data.
            def = GameData.Parse<UnitDef>(JsonSerializer.Serialize(def, GameData.JsonOptions), "scenario unit");
            if (spawn.Label != null) def.Name = spawn.Label;
            def.Hp *= spawn.HpMultiplier;
            if (def.Weapon is { } weapon) { weapon.Dps *= spawn.DamageMultiplier; weapon.DpsMin *= spawn.DamageMultiplier; weapon.AirDps *= spawn.DamageMultiplier; }
        }
        int sx = spawn.X, sy = spawn.Y;
        if (!FitsSpawn(def, sx, sy))
        {
            if (!adaptive) throw new InvalidDataException($"Invalid or occupied placement for scenario structure '{spawn.Tag}'.");
            // An adaptive spawn whose exact spot holds a live structure of the same owner and unit
            // adopts it under the tag instead of placing another.
            if (W.Structures.FirstOrDefault(s => !s.Dead && s.Owner == spawn.Player && s.Def.Id == spawn.Unit && s.X == sx && s.Y == sy) is { } existing)
            {
                _tags.Add(spawn.Tag, existing.Id);
                return true;
            }
            var island = W.Map.Island(sx, sy);
            // Searches offsets from -12 to 12 on both axes, nearest first by squared distance,
            // then smaller vertical offset, then left before right. So (-1, 0) comes before (1,
            // 0), which comes before (0, -1). Only spots on the same island as the authored point
            // qualify.
            if (Enumerable.Range(-12, 25)
                .SelectMany(dy => Enumerable.Range(-12, 25).Select(dx => (dx, dy)))
                .OrderBy(a => a.dx * a.dx + a.dy * a.dy).ThenBy(a => Math.Abs(a.dy)).ThenBy(a => a.dx)
                .Where(a => W.Map.Island(sx + a.dx, sy + a.dy) == island && FitsSpawn(def, sx + a.dx, sy + a.dy))
                .Select(a => ((int X, int Y)?)(sx + a.dx, sy + a.dy)).FirstOrDefault() is not { } free) return false;
            (sx, sy) = free;
        }
        // With construct set, the structure starts with Placement's build time. Otherwise the time
        // is 0.
        var s = W.AddStructure(def, W.PlayerById(spawn.Player), sx, sy, spawn.Facing, construct ? Placement.BuildTime(W, W.PlayerById(spawn.Player), def, sx, sy) : 0);
        // Cooldown and launch timer share one initial delay. DamageMultiplier also scales the
        // damage of flyers it launches.
        s.Cooldown = s.LaunchTimer = spawn.InitialCooldown;
        s.FlyerDamageScale = spawn.DamageMultiplier;
        // The policy may not exist yet during Create. PushPolicy in EnterStage then publishes the
        // set, and later spawns patch the existing policy directly.
        if (spawn.CollateralObjective)
        {
            _collateralObjectives.Add(s.Id);
            if (W.ScenarioPolicy is { } policy) W.ScenarioPolicy = policy with { CollateralObjectives = _collateralObjectives.ToHashSet() };
        }
        if (spawn.WarningGlow)
        {
            _warnings.Add(s.Id);
            if (W.ScenarioPolicy is { } policy) W.ScenarioPolicy = policy with { WarningUnits = _warnings.ToHashSet() };
        }
        _tags.Add(spawn.Tag, s.Id);
        W.Events.Add(new StructurePlacedEvent(s.Id));
        return true;
    }

    /// <summary>
    /// Places one random unit from a wave on a random free spot inside the wave's area. It does
    /// nothing if the wave's island point is invalid, the owner is eliminated, the island has a
    /// controller from another team, or no spot fits.
    /// </summary>
    private void SpawnWaveUnit(ScenarioWave wave)
    {
        var island = W.Map.Island(wave.Island.X, wave.Island.Y);
        if (island < 0 || W.PlayerById(wave.Player).Eliminated) return;
        var team = W.PlayerById(wave.Player).Team;
        if (W.ControllersOf(island).Any(p => W.PlayerById(p).Team != team)) return;  // never invade enemy land
        var id = wave.Units[W.Rng.Range(0, wave.Units.Count)];
        var def = W.Data.Units[id];
        var candidates = new List<(int X, int Y)>();
        // Top-left positions run so the footprint stays inside the area. A 6-wide area with
        // footprint 2 gives x offsets 0 to 4. Each spot's centre must also lie on the wave's
        // island.
        for (var y = wave.Area.Y; y <= wave.Area.Y + wave.Area.Height - def.Footprint; y++)
            for (var x = wave.Area.X; x <= wave.Area.X + wave.Area.Width - def.Footprint; x++)
                if (W.Map.Island(x + def.Footprint / 2, y + def.Footprint / 2) == island && FitsSpawn(def, x, y))
                    candidates.Add((x, y));
        if (candidates.Count == 0) return;
        var at = candidates[W.Rng.Range(0, candidates.Count)];
        // Candidates already passed FitsSpawn, so this non-adaptive Spawn places the unit. The
        // serial is consumed only once a spot is chosen.
        Spawn(new ScenarioSpawn { Tag = $"reinforcement:{++_waveSerial}", Unit = id, Player = wave.Player, X = at.X, Y = at.Y }, construct: wave.Construct);
    }

    /// <summary>
    /// Fires each wave whose due time has come. Next due advances from the old due time, not from
    /// now, so a wave due at 30 with interval 30 is next due at 60 even if it ran slightly late. At
    /// most one unit per wave is placed per call.
    /// </summary>
    private void RunWaves()
    {
        for (var i = 0; i < _waves.Count; i++)
        {
            var (wave, due) = _waves[i];
            // The 1e-6 tolerance keeps floating-point drift from delaying a unit by a whole tick.
            if (W.Time + 1e-6 < due) continue;
            SpawnWaveUnit(wave);
            _waves[i] = (wave, due + wave.IntervalSeconds);
        }
    }

    /// <summary>
    /// Runs every queued action that is due. Feature kinds go to FeatureAction; the rest are
    /// handled here, for the action's seat or the scenario player when none is given.
    /// </summary>
    private void RunActions()
    {
        // Works on a snapshot of due entries, so actions queued while it runs, such as a Spawn
        // retry, wait for a later call.
        foreach (var pending in _pending.Where(p => p.At <= W.Time + 1e-6).ToList())
        {
            // Once an action wins or fails the mission, the remaining due actions stay queued and
            // are not run.
            if (Finished) return;
            _pending.Remove(pending);
            var action = pending.Action;
            // If and Unless are checked against the stage snapshot when the action runs, not when
            // it was queued. A failed check discards the action for good.
            if (action.If.Any(c => !Holds(c, _stage)) || action.Unless.Any(c => Holds(c, _stage))) continue;
            if (FeatureAction(action)) { Revision++; continue; }
            var player = W.PlayerById(action.Player ?? Definition.Player);
            switch (action.Kind)
            {
                case ScenarioActionKind.Spawn:
                    // An adaptive spawn that finds no room is re-queued 2 seconds later and
                    // re-checks its If and Unless then.
                    if (!Spawn(action.Structure!, true, action.Structure!.Construct)) _pending.Add((action, W.Time + 2));
                    break;
                case ScenarioActionKind.Remove:
                    // An unknown tag or a structure the world no longer returns makes Remove a
                    // no-op.
                    if (!_tags.TryGetValue(action.Target!, out var id) || W.GetStructure(id) is not { } structure) break;
                    Combat.DestroyStructure(W, structure);
                    break;
                case ScenarioActionKind.GrantFlux:
                    player.Flux += action.Flux;
                    break;
                case ScenarioActionKind.AttemptBuild:
                    var spawn = action.Structure!;
                    // Validates the placement as that seat would; the player sees only the
                    // message. EnemyIsland marks the tag denied permanently, and a valid spot is
                    // sent as a real PlaceCommand.
                    var attempt = Placement.Validate(W, spawn.Player, W.Data.Units[spawn.Unit], spawn.X, spawn.Y);
                    if (attempt.Errors.Contains(PlaceError.EnemyIsland)) _denied.Add(spawn.Tag);
                    if (attempt.Ok) _sim.Enqueue(new PlaceCommand(spawn.Player, spawn.Unit, spawn.X, spawn.Y, spawn.Facing));
                    // Once a tag has ever been denied, every later attempt for it shows the denied
                    // text. Empty authored messages fall back to the built-in wording.
                    Message = _denied.Contains(spawn.Tag)
                        ? action.DeniedMessage.Length > 0 ? action.DeniedMessage : "Enemy construction blocked: this island is yours. Existing enemy structures remain."
                        : action.Message.Length > 0 ? action.Message : "Enemy construction attempt was not blocked by ownership.";
                    Revision++;
                    break;
                case ScenarioActionKind.Message:
                    Message = action.Message;
                    Revision++;
                    break;
                case ScenarioActionKind.GrantElement:
                    // Skipped when the element is already owned or the seat has reached
                    // MaxElements. Slots are refilled after adding.
                    if (action.Element is not { } element || player.Tech.HasElement(element)
                        || player.Tech.Elements.Count >= W.Data.Balance.Tech.MaxElements) break;
                    player.Tech.Elements.Add(new ElementTech { Element = element });
                    TechRules.FillEmptySlots(W, player);
                    Revision++;
                    break;
                case ScenarioActionKind.OpenSecondElement:
                    _secondElementAt = W.Time;
                    PushPolicy();
                    Revision++;
                    break;
                case ScenarioActionKind.Wake: _dormant.Remove(player.Id); break;
                case ScenarioActionKind.Sleep: _dormant.Add(player.Id); break;
                case ScenarioActionKind.AddBuildZone:
                    _zones.Add(action.Zone!); PushPolicy(); Revision++; break;
                case ScenarioActionKind.RemoveBuildZone:
                    _zones.RemoveAll(z => z.Id == action.Target); PushPolicy(); Revision++; break;
                case ScenarioActionKind.SpawnCrystal:
                    var at = action.Point!;
                    // Skipped when the point is off the map or a node is already there. An Amount
                    // of 0 or less uses the economy default.
                    if (!W.Map.InBounds(at.X, at.Y) || W.NodeAtTile(at.X, at.Y) != null) break;
                    var node = W.AddNode(at.X, at.Y, action.Amount > 0 ? action.Amount : W.Data.Balance.Economy.NodeAmount);
                    W.Events.Add(new NodeSpawnedEvent(node.Id));
                    break;
                case ScenarioActionKind.RemoveCrystal:
                    var removePoint = action.Point!;
                    if (!W.Map.InBounds(removePoint.X, removePoint.Y)) break;
                    if (W.NodeAtTile(removePoint.X, removePoint.Y) is not { } crystal) break;
                    // A Nodejack on the crystal is destroyed before the node is removed.
                    if (W.Structures.FirstOrDefault(s => !s.Dead && s.Def.Role == InfraRole.Nodejack && s.NodeId == crystal.Id) is { } jack)
                        Combat.DestroyStructure(W, jack);
                    W.RemoveNode(crystal); break;
                case ScenarioActionKind.Focus: Focus = action.Point!; FocusCount++; Revision++; break;
                case ScenarioActionKind.Comms:
                    _comms.Add(new(W.Time, action.Conversation)); Revision++; break;
                case ScenarioActionKind.Win:
                    if (action.Conversation.Length > 0) Debrief = action.Conversation;
                    Finish(true, action.Message); break;
                case ScenarioActionKind.NextStage:
                    // On the last stage, NextStage does nothing. Completing that stage's
                    // objectives is what wins.
                    _advance = StageIndex < Definition.Stages.Count - 1; break;
                case ScenarioActionKind.Fail:
                    Finish(false, action.Message); break;
                case ScenarioActionKind.SetIncome:
                    _income[player.Id] = action.Amount;
                    PushPolicy();
                    break;
                case ScenarioActionKind.Unlock:
                    _allowed.UnionWith(action.Units);
                    _locked.ExceptWith(action.Units);
                    PushPolicy();
                    Revision++;
                    break;
            }
        }
    }

    /// <summary>
    /// Evaluates the mission-wide triggers and the current stage's triggers, and queues their
    /// actions when their edge and rate limit allow.
    /// </summary>
    private void RunTriggers()
    {
        foreach (var trigger in Definition.Triggers)
        {
            if (trigger.Stage is { } owner && owner != Stage.Id) continue;
            // Stage-bound triggers count from stage entry and mission-wide triggers from mission
            // start. This matters only for Elapsed and nested composites.
            var scope = trigger.Stage is null ? _mission : _stage;
            var holds = trigger.When.All(c => Holds(c, scope));
            var wasHolding = _triggerHolds.GetValueOrDefault(trigger.Id);
            // The new state is stored even when the trigger then cannot fire, so an edge is never
            // replayed later. Triggers for other stages keep their last state.
            _triggerHolds[trigger.Id] = holds;
            // Rising fires on false to true, Falling on true to false, and any other edge on every
            // evaluation while the conditions hold.
            if (trigger.Edge switch { ScenarioTriggerEdge.Rising => !holds || wasHolding, ScenarioTriggerEdge.Falling => holds || !wasHolding, _ => !holds }) continue;
            // A fired non-repeating trigger never fires again. A repeating one waits
            // IntervalSeconds: fired at 5 with interval 10 and holding throughout, it fires again
            // at 15.
            if (_fired.TryGetValue(trigger.Id, out var firedAt) && (!trigger.Repeat || W.Time + 1e-6 < firedAt + trigger.IntervalSeconds)) continue;
            _fired[trigger.Id] = W.Time;
            // Actions are queued at their own delays. The RunActions call that follows in
            // AfterTick runs the ones due now.
            foreach (var action in trigger.Actions) _pending.Add((action, W.Time + action.DelaySeconds));
        }
    }

    /// <summary>
    /// The per-tick driver. Its order matters: it records builds, counts Held time, fires triggers,
    /// runs actions, honours NextStage, checks failures, records bonuses, and then either runs
    /// waves or completes the stage. It returns immediately once the mission is finished.
    /// </summary>
    internal void AfterTick(IEnumerable<SimEvent> events)
    {
        if (Finished) return;
        UpdateFeatures(events);
        foreach (var ev in events)
        {
            if (ev is not StructureCompletedEvent completed) continue;
            if (W.Structures.FirstOrDefault(s => s.Id == completed.StructureId) is not { } structure) continue;
            // Recorded with owner, unit and position so Built conditions can filter later by
            // player, unit and area.
            _built.Add((structure.Owner, structure.Def.Id, structure.X, structure.Y));
            // Binds each tagged Built objective of the current stage, nested ones included, to the
            // first matching structure. Once bound, the tag never moves to a later build.
            foreach (var o in Flatten(Stage.Objectives))
                if (o is { Kind: ScenarioConditionKind.Built, Tag: { } objectiveTag } &&
                    !_tags.ContainsKey(objectiveTag) && o.Player == structure.Owner && o.Unit == structure.Def.Id &&
                    (o.Area == null || o.Area.Contains(structure.X, structure.Y)))
                    _tags.Add(objectiveTag, structure.Id);
        }
        // Checked before the script runs, and again after, because actions such as Withdraw or
        // Remove can eliminate the player.
        if (W.PlayerById(Definition.Player).Eliminated)
        {
            Finish(false, "Your Conflux Engine was destroyed.");
            return;
        }
        // Rubble timers are only lowered to the stage's limit. A pile with 5 s left under a 10 s
        // limit keeps 5 s.
        if (Stage.RubbleSeconds is { } rubbleSeconds)
            foreach (var pile in W.Rubble) pile.TimeLeft = Math.Min(pile.TimeLeft, rubbleSeconds);
        // Held time must be counted before triggers and objectives read it in this tick.
        CountHeld();
        RunTriggers();
        RunActions();
        if (Finished) return;
        if (W.PlayerById(Definition.Player).Eliminated)
        {
            Finish(false, "Your Conflux Engine was destroyed.");
            return;
        }
        // A NextStage action advances immediately, so failure and objective checks are skipped
        // this tick.
        if (_advance)
        {
            _advance = false;
            StageIndex++;
            EnterStage();
            return;
        }
        // Mission-wide failure conditions are checked first. The first one that holds supplies the
        // outcome text.
        if ((Definition.FailConditions.FirstOrDefault(c => Holds(c, _mission)) ?? Stage.FailConditions.FirstOrDefault(c => Holds(c, _stage))) is { } fail)
        {
            Finish(false, fail.Text);
            return;
        }
        // Bonuses are recorded before the completion check, so an optional objective met on the
        // final tick of a stage still counts.
        for (var i = 0; i < Stage.Objectives.Count; i++) if (Stage.Objectives[i].Optional && Holds(Stage.Objectives[i], _stage)) _bonus.Add($"{Stage.Id}:{i}");
        // Required objectives all hold at once. Until they do, the stage's waves keep running; a
        // stage that completes runs no waves on that tick.
        if (!Stage.Objectives.Where(c => !c.Optional).All(IsSatisfied)) { RunWaves(); return; }
        // Finishing the last stage wins with an empty outcome.
        if (StageIndex == Definition.Stages.Count - 1) { Finish(true, ""); return; }
        StageIndex++;
        EnterStage();
    }

    /// <summary>
    /// Adds the time since the last call to every Held condition active in this stage whose inner
    /// conditions all hold, checked against the stage snapshot. When they fail, a Continuous
    /// condition drops to 0 and any other keeps its total.
    /// </summary>
    private void CountHeld()
    {
        var elapsed = W.Time - _heldAt;
        _heldAt = W.Time;
        // Gathers Held conditions from objectives, failures, active triggers and meter rates.
        // Distinct makes a condition listed in several places count once. A Continuous 10 s hold
        // broken after 6 s restarts from 0.
        foreach (var condition in Flatten(Stage.Objectives.Concat(Stage.FailConditions).Concat(Definition.FailConditions)
            .Concat(Definition.Triggers.Where(t => t.Stage == null || t.Stage == Stage.Id).SelectMany(t => t.When))
            .Concat(Definition.Meters.SelectMany(m => m.Rates).SelectMany(r => r.When)))
            .Where(c => c.Kind == ScenarioConditionKind.Held).Distinct())
            if (condition.Conditions.All(c => Holds(c, _stage))) _held[condition] = _held.GetValueOrDefault(condition) + elapsed;
            else if (condition.Continuous) _held[condition] = 0;
    }

    /// <summary>True once an optional objective of the current stage has been achieved.</summary>
    public bool BonusMet(ScenarioCondition c)
    {
        // Identified by index in the current stage, matching the stageId:index keys written in
        // AfterTick.
        var i = Stage.Objectives.IndexOf(c);
        return i >= 0 && _bonus.Contains($"{Stage.Id}:{i}");
    }
    public int BonusesMet => _bonus.Count;
    /// <summary>
    /// Total across every stage, not just stages already reached.
    /// </summary>
    public int BonusesTotal => Definition.Stages.Sum(s => s.Objectives.Count(o => o.Optional));

    /// <summary>An optional objective stays met once achieved; any other objective must hold now.</summary>
    public bool IsSatisfied(ScenarioCondition c) => c.Optional && BonusMet(c) || Holds(c, _stage);

    /// <summary>
    /// Smallest time left over all Elapsed failure conditions, measured from mission start or stage
    /// entry unless SinceStage overrides. A 300 s mission limit at time 120 gives 180. With no such
    /// conditions, it is null.
    /// </summary>
    public double? DeadlineLeft => Definition.FailConditions.Select(c => new { c, m = _mission })
        .Concat(Stage.FailConditions.Select(c => new { c, m = _stage }))
        .Where(f => f.c.Kind == ScenarioConditionKind.Elapsed)
        .Min(f => (double?)Math.Max(0, From(f.c, f.m).Time + f.c.Seconds - W.Time));

    /// <summary>
    /// Counts from stage entry unless SinceStage is false. Non-Elapsed conditions give null.
    /// </summary>
    public double? TimeLeft(ScenarioCondition c)
        => c.Kind == ScenarioConditionKind.Elapsed ? Math.Max(0, From(c, _stage).Time + c.Seconds - W.Time) : null;

    /// <summary>
    /// Short progress text for one condition, chosen by kind in order. It falls back to a countdown
    /// for Elapsed, then Complete or an empty string.
    /// </summary>
    public string ProgressText(ScenarioCondition c)
    {
        if (c.Kind == ScenarioConditionKind.MeterAtLeast)
            return $"{Meters[c.Meter!]:0.0}/{c.Amount:0.0}";
        if (c.Kind == ScenarioConditionKind.Sampled)
            return $"{Math.Min(SampleCount(c), c.Count)}/{c.Count} pulses";
        if (c.Kind == ScenarioConditionKind.Engaged)
            return $"{EngagedCount(c)}/{c.Count} engaged";
        // A null SinceStage counts from mission start, the same as in Holds.
        var scope = c.SinceStage == true ? _stage : _mission;
        var p = W.PlayerById(c.Player);
        int? n = c.Kind switch
        {
            ScenarioConditionKind.Built => _built.Skip(scope.Built).Count(b => b.Player == c.Player && b.Unit == c.Unit &&
                (c.Area == null || c.Area.Contains(b.X, b.Y))),
            ScenarioConditionKind.AirKills => p.Stats.AirDamageBy.Values.Sum(v => v.Downed) - scope.AirKills.GetValueOrDefault(c.Player),
            ScenarioConditionKind.Standing => W.Structures.Count(s => !s.Dead && s.Owner == c.Player && s.Def.Id == c.Unit &&
                (c.Area == null || c.Area.Contains(s.X, s.Y))),
            _ => null,
        };
        if (n != null) return $"{Math.Min(n.Value, c.Count)}/{c.Count}";
        // Mined Flux is floored and capped at the goal. 37.8 of 50 shows 37/50 Flux.
        if (c.Kind == ScenarioConditionKind.Mined) return $"{Math.Min(Math.Floor(Mined(p, scope)), c.Amount):0}/{c.Amount:0} Flux";
        // An unmet AnyOf shows the first non-empty progress of its inner conditions. Inner Elapsed
        // timers are skipped.
        if (c.Kind == ScenarioConditionKind.AnyOf && !IsSatisfied(c))
            return c.Conditions.Select(inner => inner.Kind == ScenarioConditionKind.Elapsed ? "" : ProgressText(inner)).FirstOrDefault(t => t.Length > 0) ?? "";
        // Whole minutes and seconds. The 1e-6 keeps 59.9999999 from showing as 0:59, and 75 shows
        // as 1:15.
        string Clock(double s) => $"{(int)(s + 1e-6) / 60}:{(int)(s + 1e-6) % 60:00}";
        if (c.Kind == ScenarioConditionKind.ClearIsland) return $"{EnemiesRemaining(c.Player, c.Point!)} remaining";
        if (c.Kind == ScenarioConditionKind.Held) return Clock(Math.Min(_held.GetValueOrDefault(c), c.Seconds)) + " / " + Clock(c.Seconds);
        if (c.Kind == ScenarioConditionKind.Destroyed) return $"{c.Targets.Count(t => _tags.TryGetValue(t, out var id) && W.GetStructure(id) == null)}/{c.Targets.Count}";
        // Shows the first target's health rounded up. 123 of 500 HP is 24.6, shown as 25%.
        if (c.Kind == ScenarioConditionKind.HealthBelow &&
            c.Targets.FirstOrDefault() is { } tag && _tags.TryGetValue(tag, out var targetId) &&
            W.GetStructure(targetId) is { } s)
            return $"{Math.Ceiling(100 * s.Hp / s.MaxHp):0}% HP";
        // A countdown is rounded up, so 59.2 s left shows as 1:00.
        if (TimeLeft(c) is double left) return $"{(int)Math.Ceiling(left) / 60}:{(int)Math.Ceiling(left) % 60:00}";
        return IsSatisfied(c) ? "Complete" : "";
    }

    /// <summary>
    /// An explicit SinceStage wins. Otherwise the caller's scope is used, which is how stage
    /// triggers and stage failures time from stage entry.
    /// </summary>
    private Mark From(ScenarioCondition c, Mark scope) => c.SinceStage == true ? _stage : c.SinceStage == false ? _mission : scope;

    private bool Holds(ScenarioCondition c, Mark scope)
    {
        var p = W.PlayerById(c.Player);
        // Most kinds count from the mission start unless SinceStage is true. Only Elapsed and the
        // nested AnyOf/NoneOf/AllOf use the scope passed in.
        var since = c.SinceStage == true ? _stage : _mission;
        // Tolerances of 1e-9 and 1e-6 absorb floating-point drift. Destroyed and HealthBelow are
        // false while any target tag is still unbound, and HealthBelow treats a missing structure
        // as below the threshold.
        return c.Kind switch
        {
            ScenarioConditionKind.MeterAtLeast => _meters[c.Meter!] + 1e-9 >= c.Amount,
            ScenarioConditionKind.Sampled => SampleCount(c) >= c.Count,
            ScenarioConditionKind.Engaged => EngagedCount(c) >= c.Count,
            ScenarioConditionKind.TriggerFired => c.Targets.Distinct().Count(_fired.ContainsKey) >= c.Count,
            ScenarioConditionKind.CannotAffordBuild => !W.Data.UnitList.Any(u => u.Category != UnitCategory.Core
                && Placement.IsAvailable(W, p, u) && W.Data.CostOf(u) <= p.Flux),
            ScenarioConditionKind.Built => _built.Skip(since.Built).Count(b => b.Player == c.Player && b.Unit == c.Unit
                && (c.Area == null || c.Area.Contains(b.X, b.Y))) >= c.Count,
            ScenarioConditionKind.Destroyed => c.Targets.All(t => _tags.TryGetValue(t, out var id) && W.GetStructure(id) == null),
            ScenarioConditionKind.Influence => HasInfluence(c),
            ScenarioConditionKind.Claimed => W.ControllersOf(W.Map.Island(c.Point!.X, c.Point.Y)).Contains(c.Player),
            ScenarioConditionKind.AirKills => p.Stats.AirDamageBy.Values.Sum(v => v.Downed) - since.AirKills.GetValueOrDefault(c.Player) >= c.Count,
            ScenarioConditionKind.TowerAbsorbed => Absorbed(p) - since.Absorbed.GetValueOrDefault(c.Player) > c.Amount,
            ScenarioConditionKind.DeniedBuild => c.Targets.All(_denied.Contains),
            ScenarioConditionKind.Elapsed => W.Time + 1e-6 >= From(c, scope).Time + c.Seconds,
            ScenarioConditionKind.HealthBelow => c.Targets.All(t => _tags.TryGetValue(t, out var id) && (W.GetStructure(id) is not { } s || s.Hp <= s.MaxHp * c.HealthFraction)),
            ScenarioConditionKind.ClearIsland => ClearIsland(c),
            ScenarioConditionKind.AnyOf => c.Conditions.Any(inner => Holds(inner, scope)),
            ScenarioConditionKind.NoneOf => !c.Conditions.Any(inner => Holds(inner, scope)),
            ScenarioConditionKind.AllOf => c.Conditions.All(inner => Holds(inner, scope)),
            ScenarioConditionKind.FluxAtLeast => p.Flux + 1e-9 >= c.Amount,
            ScenarioConditionKind.Eliminated => p.Eliminated,
            ScenarioConditionKind.Standing => W.Structures.Count(s => !s.Dead && s.Owner == c.Player && s.Def.Id == c.Unit
                && (c.Area == null || c.Area.Contains(s.X, s.Y))) >= c.Count,
            ScenarioConditionKind.Mined => Mined(p, since) + 1e-9 >= c.Amount,
            ScenarioConditionKind.Held => _held.GetValueOrDefault(c) + 1e-6 >= c.Seconds,
            _ => false,
        };
    }

    /// <summary>
    /// Flux mined since the snapshot. A player missing from the snapshot counts from 0.
    /// </summary>
    private static double Mined(Player p, Mark counts)
        => p.Stats.FluxMined - counts.Mined.GetValueOrDefault(p.Id);

    /// <summary>
    /// A negative island index never counts as clear. Otherwise no enemy-team structure may have
    /// its centre on the island.
    /// </summary>
    private bool ClearIsland(ScenarioCondition c)
        => W.Map.Island(c.Point!.X, c.Point.Y) is >= 0 && EnemiesRemaining(c.Player, c.Point) == 0;

    /// <summary>
    /// Counts live structures of any team other than the player's whose footprint centre lies on
    /// the point's island, regardless of owner or dormancy.
    /// </summary>
    public int EnemiesRemaining(int player, ScenarioPoint point)
    {
        var island = W.Map.Island(point.X, point.Y);
        var team = W.PlayerById(player).Team;
        return W.Structures.Count(s => !s.Dead && s.Team != team
            && W.Map.Island(s.X + s.Def.Footprint / 2, s.Y + s.Def.Footprint / 2) == island);
    }

    /// <summary>
    /// A point is tested once at its centre. An area passes as soon as any land tile's centre meets
    /// the requirement; with no land tile, it fails.
    /// </summary>
    private bool HasInfluence(ScenarioCondition c)
    {
        if (c.Area == null) return Influence.Check(W, c.Player, c.Requires, c.Point!.Center).Satisfied;
        // Evaluate the world sources once, then test each land tile of the objective area.
        var field = new Influence.Sources(W, c.Player);
        for (var y = c.Area.Y; y < c.Area.Y + c.Area.Height; y++)
            for (var x = c.Area.X; x < c.Area.X + c.Area.Width; x++)
                if (W.Map.IsLand(x, y) && field.Satisfied(c.Requires, new V2(x + .5, y + .5))) return true;
        return false;
    }

    /// <summary>
    /// Ends the mission for good. AfterTick returns early from then on.
    /// </summary>
    private void Finish(bool success, string outcome)
    {
        Complete = success;
        Failed = !success;
        Outcome = outcome;
        Revision++;
        W.GameOver = true;
        // On failure, the team of the first player not on the scenario player's team wins.
        // Validate guarantees such a player exists.
        W.WinningTeam = success ? W.PlayerById(Definition.Player).Team
            : W.Players.First(p => p.Team != W.PlayerById(Definition.Player).Team).Team;
        W.Events.Add(new GameOverEvent(W.WinningTeam));
    }

    /// <summary>
    /// Checks only for null and negative coordinates. The upper map bound is checked where the
    /// point is used, as SpawnCrystal does.
    /// </summary>
    internal static bool ValidPoint(ScenarioPoint p) => p != null && p.X >= 0 && p.Y >= 0;

    /// <summary>
    /// Immutable snapshot taken by MarkNow. The per-player dictionaries are keyed by player id.
    /// </summary>
    private sealed record Mark(double Time, int Built, IReadOnlyDictionary<int, int> AirKills,
        IReadOnlyDictionary<int, double> Absorbed, IReadOnlyDictionary<int, double> Mined);
}
