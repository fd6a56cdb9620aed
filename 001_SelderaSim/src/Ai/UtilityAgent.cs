namespace Seldera.Sim.Ai;

/// <summary>What a scored option does: nothing, a loadout change, or a placement.</summary>
public enum ActKind
{
    Idle,
    Tech,
    Place
}

/// <summary>One option of a decision. A placement that is not Affordable is one to save for.</summary>
public sealed record Act(ActKind Kind, Command? Command, bool Affordable, Candidate? Candidate = null);

/// <summary>
/// The heuristic opponent. Each decision grades the legal options (<see cref="CandidateGenerator"/>),
/// weights them by the personality, charges their Flux at a share of the best Flux use in reach,
/// discounts what it must save for by the wait, adds the difficulty's noise, and makes the best few.
/// </summary>
public sealed class UtilityAgent : IAgent
{
    /// <summary>Loadout changes are free, so they always come first.</summary>
    private const double TechScore = 1e6;
    private readonly AgentOptions _o;
    private readonly Personality _p;
    private readonly Difficulty _d;
    private readonly Rng _rng;
    private double _next;
    private double _lastEmergency = double.NegativeInfinity;
    private AiConfig? _calm;
    private readonly List<Lane> _lanes = [];

    /// <summary>A gun we placed, its range, its targets and the damage it was graded to deal; its id once it stands, and once it
    /// has died short of half that, the share it managed and until when that counts.</summary>
    private sealed class Lane
    {
        public required PlaceCommand At;
        public V2 Center;
        public IReadOnlyList<int> Targets = [];
        public double Range, Expected, Placed, Until;
        public int Id;
        public double? Share;
    }

    public string Name => "utility";

    public UtilityAgent(AgentOptions o, string personality, string difficulty, Difficulty? difficultyOverride = null)
    {
        _o = o;
        var u = o.Config.Utility;
        _p = u.Personalities.GetValueOrDefault(personality)
            ?? throw new ArgumentException($"Unknown personality '{personality}' (known: {string.Join(", ", u.Personalities.Keys)})");
        _d = difficultyOverride ?? u.Difficulties.GetValueOrDefault(difficulty)
            ?? throw new ArgumentException($"Unknown difficulty '{difficulty}' (known: {string.Join(", ", u.Difficulties.Keys)})");
        _rng = new Rng(o.Seed);
    }

    /// <summary>Decides every DecisionSeconds of game time; between decisions, and on an idle roll, nothing.</summary>
    public IEnumerable<Command> Decide(World world, int playerId)
    {
        if (world.Time + 1e-9 < _next) return [];
        _next = world.Time + _d.DecisionSeconds;
        return _rng.NextDouble() < _d.IdleChance ? [] : Choose(world, playerId);
    }

    /// <summary>This decision's commands: every loadout change, then up to MaxActions placements, best first.
    /// Once the best option is one it can't afford yet, it saves for it.</summary>
    public List<Command> Choose(World w, int playerId)
    {
        using var phase = AiProfile.Phase("decision");
        var u = _o.Config.Utility;
        var picked = new List<Command>();
        var used = new List<RectD>();
        var jobs = new HashSet<string>();
        double flux = w.PlayerById(playerId).Flux;
        (Candidate C, double Score)? goal = null;
        int actions = 0;
        if (u.FailedLaneSeconds > 0) Watch(w, w.PlayerById(playerId));
        var acts = Explain(w, playerId).ToList();
        foreach (var (act, score) in acts)
        {
            if (act.Kind == ActKind.Tech) { picked.Add(act.Command!); continue; }
            if (act.Kind == ActKind.Idle || score <= 0 || actions >= _d.MaxActions) break;
            var c = act.Candidate!;
            if (!act.Affordable) { goal ??= (c, score); continue; }
            // While saving, a move waits unless it is worth more per Flux than the goal.
            if (goal is { } g && !(u.PatienceByEfficiency && score / c.TotalCost > g.Score / g.C.TotalCost)) continue;
            var place = (PlaceCommand)c.Command;
            int size = w.Data.Units[place.UnitId].Footprint;
            var rect = new RectD(place.X, place.Y, place.X + size, place.Y + size);
            if (c.TotalCost > flux || used.Any(r => r.Overlaps(rect)) || Job(c) is { } job && !jobs.Add(job)) continue;
            used.Add(rect);
            flux -= c.TotalCost;
            picked.Add(c.Command);
            actions++;
        }
        var made = Emergency(w, playerId, picked, acts);
        if (u.FailedLaneSeconds > 0)
            foreach (var c in acts.Select(a => a.Act.Candidate).OfType<Candidate>().Where(c => c.Kind is CandidateKind.Attack or CandidateKind.Defend && c.Damage > 0 && made.Contains(c.Command)))
                _lanes.Add(new Lane { At = (PlaceCommand)c.Command, Center = c.Center, Range = w.Data.Tiles(w.Data.Units[c.UnitId!].Weapon!.Range),
                    Targets = c.Targets, Expected = c.Damage, Placed = w.Time });
        return made;
    }

    /// <summary>Finds the guns we placed once they stand. One that died having dealt under half the damage it was graded for
    /// marks its lane for FailedLaneSeconds; one that never stood is forgotten after the horizon.</summary>
    private void Watch(World w, Player me)
    {
        var u = _o.Config.Utility;
        foreach (var l in _lanes.Where(l => l.Id == 0))
            l.Id = w.Structures.FirstOrDefault(s => !s.Dead && s.Owner == me.Id && s.X == l.At.X && s.Y == l.At.Y && s.Def.Id == l.At.UnitId)?.Id ?? 0;
        foreach (var l in _lanes.Where(l => l.Id != 0 && l.Share == null && w.GetStructure(l.Id) == null))
        {
            double dealt = me.Stats.DamageByStructure.GetValueOrDefault(l.Id).Dmg;
            (l.Share, l.Until) = (dealt / l.Expected, dealt < l.Expected / 2 ? w.Time + u.FailedLaneSeconds : 0);
        }
        _lanes.RemoveAll(l => l.Id == 0 ? w.Time > l.Placed + u.HorizonSeconds : l.Share != null && w.Time >= l.Until);
    }

    /// <summary>A gun within a failed one's range of it, first aiming at one of its targets, counts only the share that one managed.</summary>
    private double Failed(Candidate c) =>
        c.Kind is not (CandidateKind.Attack or CandidateKind.Defend) || c.Targets.Count == 0 ? 1
        : _lanes.Where(l => l.Share != null && V2.Distance(l.Center, c.Center) <= l.Range && l.Targets.Contains(c.Targets[0]))
            .Select(l => l.Share!.Value).DefaultIfEmpty(1).Min();

    /// <summary>When the guns on our Core would bring it down within EmergencySeconds, this plan and the best few moves against
    /// those guns are played forward on copies of the game, and the one that keeps the Core standing longest is made.</summary>
    private List<Command> Emergency(World w, int playerId, List<Command> picked, List<(Act Act, double Score)> acts)
    {
        var u = _o.Config.Utility;
        var me = w.PlayerById(playerId);
        if (u.EmergencySeconds <= 0 || w.GetStructure(me.CoreId) is not { Dead: false } core) return picked;
        // While saving, at most every EmergencyEverySeconds; a placement is always checked.
        if (!picked.Any(c => c is PlaceCommand) && w.Time < _lastEmergency + u.EmergencyEverySeconds) return picked;
        var field = new ThreatField(w, me.Team, _o.Config.Candidates.LauncherDuty);
        var guns = field.Guns.Where(g => (u.EmergencyBuilding || w.GetStructure(g.Id) is { Completed: true })
            && (u.EmergencyInRange ? field.Covers(g, core.Rect) : field.Damages(g, core))).ToList();
        double dps = guns.Sum(g => g.Dps);
        if (dps <= 0 || core.Hp / dps > u.EmergencySeconds) return picked;
        _lastEmergency = w.Time;
        var ids = guns.Select(g => g.Id).ToHashSet();
        var tech = picked.Where(c => c is not PlaceCommand).ToList();
        var options = new List<List<Command>> { picked };
        options.AddRange(acts.Where(a => a.Act is { Kind: ActKind.Place, Affordable: true, Candidate: { } c } && (c.Kind == CandidateKind.Tower || c.Targets.Any(ids.Contains)))
            .Take(u.EmergencyOptions).Select(a => tech.Append(a.Act.Command!).ToList()));
        // Ties keep the plan it had.
        return options.Count == 1 ? picked : options.MaxBy(o => CoreStands(w, playerId, o))!;
    }

    /// <summary>Seconds our Core stands in a copy played forward EmergencyRolloutSeconds from these commands, plus its Hp share
    /// if it outlasts the rollout. With EmergencyPlayOn every side keeps playing; otherwise nobody places anything more.</summary>
    private double CoreStands(World w, int playerId, List<Command> plan)
    {
        var u = _o.Config.Utility;
        var sim = Simulation.FromWorld(w);
        var world = sim.World;
        foreach (var c in plan) sim.Enqueue(c);
        if (_calm == null) { _calm = AiDials.Clone(_o.Config); _calm.Utility.EmergencySeconds = 0; }
        var ai = u.EmergencyPlayOn ? world.Players.Where(p => !p.Eliminated).Select(p => new AgentDriver(new UtilityAgent(new AgentOptions
        {
            Seed = Rng.Hash(_o.Seed, (ulong)p.Id), Config = _calm,
            Elements = p.Id == playerId ? _o.Elements : new List<Element>(), MaxElements = p.Id == playerId ? _o.MaxElements : null,
        }, "balanced", "advanced"), p.Id, 0.5, world.Time + 1)).ToList() : [];
        double start = world.Time;
        Structure? Core() => world.GetStructure(world.PlayerById(playerId).CoreId);
        for (int i = 0; i < u.EmergencyRolloutSeconds / world.Dt && !world.GameOver && Core() is { Dead: false }; i++)
        {
            foreach (var d in ai) d.Update(sim);
            sim.Step();
            world.Events.Clear();
        }
        return world.Time - start + (Core() is { Dead: false } core ? core.Hp / core.MaxHp : 0);
    }

    /// <summary>Every option it sees this decision with its score, best first; Idle scores 0.</summary>
    public IEnumerable<(Act Act, double Score)> Explain(World w, int playerId)
    {
        var me = w.PlayerById(playerId);
        var u = _o.Config.Utility;
        var all = CandidateGenerator.Generate(w, playerId, _o.Config, _p);
        var acts = new List<(Act Act, double Score)> { (new Act(ActKind.Idle, null, true), 0) };
        acts.AddRange(Loadout(w, me, all).Select(c => (new Act(ActKind.Tech, c.Command, true, c), TechScore)));
        // Each option may be overlooked; the rest carry the difficulty's noise.
        var seen = all.Where(c => c.Kind != CandidateKind.Tech && _rng.NextDouble() >= _d.Overlook)
            .Select(c => (C: c, Raw: Raw(w, me, c) * Mix(w, me, c) * Failed(c) * (1 + _d.Noise * (2 * _rng.NextDouble() - 1)))).Where(x => x.Raw > 0).ToList();
        // Flux is charged at a share of the best worth per Flux in reach.
        double best = seen.Where(x => x.C.TotalCost > 0).Select(x => x.Raw / x.C.TotalCost).DefaultIfEmpty(0).Max();
        var eco = w.Data.Balance.Economy;
        double income = Math.Max(me.LastPulseIncome, eco.CoreYieldInNodejacks * eco.NodejackYieldPerPulse) / eco.PulseSeconds;
        foreach (var (c, raw) in seen)
        {
            double score = raw - u.FluxPrice * best * c.TotalCost;
            if (!c.Affordable)
            {
                // Saving up: worth less the longer income takes to pay for it; without patience,
                // only what the bank plus near income covers SaveRatio of.
                double wait = (c.TotalCost - me.Flux) / Math.Max(1e-9, income);
                if (u.PatienceSeconds > 0) score *= Math.Exp(-wait / u.PatienceSeconds);
                else if (me.Flux + income * u.SaveSeconds < u.SaveRatio * c.TotalCost) continue;
            }
            acts.Add((new Act(ActKind.Place, c.Command, c.Affordable, c), score));
        }
        // A blunder puts a random placement on top (one still to be saved for only with BlunderGoals).
        var pool = acts.Where(a => a.Act.Kind == ActKind.Place && (a.Act.Affordable || _d.BlunderGoals)).ToList();
        if (pool.Count > 0 && _rng.NextDouble() < _d.Blunder)
        {
            var pick = pool[_rng.Range(0, pool.Count)];
            acts.Remove(pick);
            acts.Add((pick.Act, Math.Max(1, pool.Max(a => a.Score) + 1)));
        }
        return acts.OrderByDescending(a => a.Score).ToList();
    }

    /// <summary>The personality's weight on each kind of worth.</summary>
    private double Raw(World w, Player me, Candidate c)
    {
        var u = _o.Config.Utility;
        var cc = _o.Config.Candidates;
        switch (c.Kind)
        {
            case CandidateKind.Nodejack: return _p.Economy * c.Benefit;
            case CandidateKind.Relay: return _p.Expansion * (cc.RelayOpenValue * c.Opens + c.Benefit) + _p.Push * u.PushPerTile * c.TowardCore;
            case CandidateKind.Beacon:
                // Each point of Beacons above 1 allows one more Beacon at a time.
                int beacons = w.Structures.Count(s => !s.Dead && s.Owner == me.Id && s.Def.Role == InfraRole.Beacon);
                return beacons < 1 + Math.Floor(Math.Max(0, _p.Beacons - 1)) ? _p.Economy * _p.Beacons * cc.RelayOpenValue * c.Opens : 0;
            case CandidateKind.Tower: return _p.Defense * _p.Towers * u.TowerWorth * c.Benefit;
            case CandidateKind.Defend: return _p.Defense * (c.TargetValue + c.OpenValue + c.OpenCoreValue + _p.Menace * c.Menace) + _p.AntiAir * c.Benefit + _p.Ground * c.Ground;
            default:
                bool launcher = w.Data.Units[c.UnitId!].Weapon?.Mode == WeaponMode.Launcher;
                return (launcher ? _p.Aerial : _p.Aggression) * (c.TargetValue + c.OpenValue + c.OpenCoreValue) + _p.Ground * c.Ground;
        }
    }

    /// <summary>With two elements, SecondElementShare of the weight on element units goes to the second (0.5 = even).</summary>
    private double Mix(World w, Player me, Candidate c)
    {
        if (me.Tech.Elements.Count < 2 || c.UnitId == null || w.Data.Units[c.UnitId].Element is not { } e) return 1;
        double share = _p.SecondElementShare ?? _o.Config.Utility.SecondElementShare;
        return me.Tech.Elements[0].Element == e ? 2 * (1 - share) : me.Tech.Elements[1].Element == e ? 2 * share : 1;
    }

    /// <summary>With onePerJob, one move per target each decision; one Relay and one Beacon each decision.</summary>
    private string? Job(Candidate c) =>
        c.Kind is CandidateKind.Relay or CandidateKind.Beacon ? c.Kind.ToString()
        : _o.Config.Utility.OnePerJob && c.Targets.Count > 0 ? "target " + c.Targets[0] : null;

    /// <summary>The next element of the order (AgentOptions, else the personality's; past its end, any)
    /// while under MaxElements, and one unit per empty slot by the slot's role.</summary>
    private List<Candidate> Loadout(World w, Player me, List<Candidate> all)
    {
        var chosen = new List<Candidate>();
        var picks = all.Where(c => c.Command is ChooseElementCommand).ToList();
        var order = _o.Elements.Count > 0 ? _o.Elements : _p.Elements;
        int owned = me.Tech.Elements.Count;
        if (picks.Count > 0 && owned < (_o.MaxElements ?? int.MaxValue))
        {
            var wanted = owned < order.Count ? order[owned].ToString() : null;
            chosen.Add(picks.FirstOrDefault(c => c.UnitId == wanted) ?? picks[_rng.Range(0, picks.Count)]);
        }
        var slots = all.GroupBy(c => c.Command switch
        {
            SetCommonSlotCommand s => (Set: "common", s.Slot),
            SetElementSlotCommand e => (Set: e.Element.ToString(), e.Slot),
            _ => (Set: "", Slot: -1),
        }).Where(g => g.Key.Slot >= 0);
        foreach (var slot in slots)
        {
            var roles = slot.Key.Set == "common" ? _p.CommonRoles : _p.SlotRoles;
            string role = roles.Count > 0 ? roles[slot.Key.Slot % roles.Count] : "";
            var free = slot.Where(c => chosen.All(k => k.UnitId != c.UnitId)).ToList();
            if ((free.FirstOrDefault(c => Fits(w.Data.Units[c.UnitId!], role)) ?? free.FirstOrDefault()) is { } pick) chosen.Add(pick);
        }
        return chosen;
    }

    private static bool Fits(UnitDef u, string role) => role switch
    {
        "launcher" => u.Weapon?.Mode == WeaponMode.Launcher,
        "antiAir" => u.Weapon?.AntiAir == true,
        "tower" => u.IsTower,
        _ => u.Weapon != null && u.Weapon.Mode != WeaponMode.Launcher && !u.IsTower,
    };
}
