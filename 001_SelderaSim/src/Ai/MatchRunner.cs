using System;
using System.Collections.Generic;
using System.Linq;
using Seldera.Sim.Telemetry;

namespace Seldera.Sim.Ai;

/// <summary>
/// One seat's setup. With no agent given it plays the "random" agent.
/// </summary>
public sealed class SeatSpec {
    public string Agent { get; set; } = "random";
    public int Team { get; set; }
    public List<Element> Elements { get; set; } = new();
    public int? MaxElements { get; set; }
    /// This seat's reasoning values (and which kind they are). Null falls back to the run-wide
    /// default, which itself falls back to wire-v1 values on a v1 match.
    public AiConfig Config { get; set; }
}

public sealed class MatchSpec {
    public ulong Seed { get; set; } = 1;
    public ulong? MapSeed { get; set; }
    public List<SeatSpec> Seats { get; set; } = new();
    /// <summary>
    /// Caps a match in sim minutes; a match that reaches it is reported through
    /// MatchResult.TimedOut.
    /// </summary>
    public double MaxMinutes { get; set; } = 50;
    /// Sim-seconds between agent decisions. Build cadence/production still run every tick.
    public double DecisionSeconds { get; set; } = 2;
}

public sealed class MatchResult {
    public ulong Seed { get; set; }
    public ulong MapSeed { get; set; }
    public double Minutes { get; set; }
    public bool TimedOut { get; set; }
    /// <summary>
    /// Stays -1 unless a winner is recorded.
    /// </summary>
    public int WinningTeam { get; set; } = -1;
    public List<PlayerResult> Players { get; set; } = new();
}

public sealed class PlayerResult {
    public int Id { get; set; }
    public string Agent { get; set; } = "";
    public int Team { get; set; }
    public List<string> Elements { get; set; } = new();
    public bool Eliminated { get; set; }
    /// <summary>
    /// -1 until the seat is eliminated.
    /// </summary>
    public double EliminatedAt { get; set; } = -1;
    public double FluxGained { get; set; }
    public double FluxSpent { get; set; }
    /// <summary>
    /// Sorted keys make enumeration order independent of the order things were placed, so repeated
    /// runs list their tallies the same way.
    /// </summary>
    public SortedDictionary<string, int> Placed { get; set; } = new();
    public int CombatPlaced { get; set; }
    public int InfraPlaced { get; set; }
    public SortedDictionary<string, int> Lost { get; set; } = new();
    public int UnitsLost { get; set; }
    /// Damage through shields, in real hit points. `FluxForced` is what the target had to
    /// buy to stay up — the same hit counts once in either, never in both.
    public SortedDictionary<string, double> DamageHp { get; set; } = new();
    public SortedDictionary<string, double> DamageFlux { get; set; } = new();
    /// Of `DamageHp`, what the target was never going to get its shield back to face.
    public SortedDictionary<string, double> CoreDamageHp { get; set; } = new();
    /// Of `DamageHp`, the share that went to air targets — a hit counts once as a unit
    /// and once as flight, so the flying numbers never add into the grand total.
    public SortedDictionary<string, double> AirDamageHp { get; set; } = new();
    public SortedDictionary<string, int> FlyersDowned { get; set; } = new();
    /// Real hit points the opponent did NOT put into this seat because it was already at
    /// zero shield when the attack came.
    public SortedDictionary<string, double> NegatedHp { get; set; } = new();
    public SortedDictionary<string, double> TowerTakenHp { get; set; } = new();
    /// Damage a tower absorbed that spent it to keep it up — looked through the health
    /// bar only, as what the opponent paid to stand it up once.
    public SortedDictionary<string, double> TowerInterceptedHp { get; set; } = new();
    /// The opponent's damage that fell on a tower after it was already at zero shield —
    /// the same onset shot the homes get, not one counted for standing it up.
    public SortedDictionary<string, double> TowerCoverHp { get; set; } = new();
    public SortedDictionary<string, int> TowerPurposes { get; set; } = new();
    /// <summary>
    /// Each list holds one entry per sim minute, indexed from the start of the match.
    /// </summary>
    public SortedDictionary<string, List<double>> DamageFluxByMinute { get; set; } = new();
    public SortedDictionary<string, List<double>> CoreDamageHpByMinute { get; set; } = new();
    /// Placements per minute, by obj id — the clearing run looks for rushes inside it.
    public SortedDictionary<string, List<int>> PlacedByMinute { get; set; } = new();
    public List<int> CombatUnitsByMinute { get; set; } = new();
    public List<int> FluxByMinute { get; set; } = new();
    public List<int> GainedByMinute { get; set; } = new();
    public List<int> BoardByMinute { get; set; } = new();
    public List<int> IncomeByMinute { get; set; } = new();
    public double Territory { get; set; }
    public double FinalScore { get; set; }
}

/// <summary>
/// Runs one match (any team sizes, any seat mix) to a win or a timeout. An optional
/// <see cref="MatchRecorder"/> may watch the match — it is observation, never orders.
/// </summary>
public static class MatchRunner
{
    private const double Tol = 1e-9;

    public static MatchResult Run(GameData data, AiConfig cfg, MatchSpec spec, Action<MatchRecorder>? onRecorded = null,
        Func<string, AgentOptions, IAgent>? createAgent = null)
    {
        createAgent ??= Agents.Create;
        // The map uses its own seed when given; otherwise it shares the match seed.
        MatchSetup setup = new() { Seed = spec.MapSeed ?? spec.Seed };
        for (int i = 0; i < spec.Seats.Count; i++)
            setup.Players.Add(new PlayerSetup { Name = $"{spec.Seats[i].Agent}#{i}", Team = spec.Seats[i].Team, ColorIndex = i });
        Simulation sim = new(data, setup);
        World w = sim.World;
        // Each seat's seed is hashed from the match seed and seat index, so the same spec
        // reproduces the same decisions.
        var agents = spec.Seats.Select((s, i) => new AgentDriver(
            createAgent(s.Agent, new AgentOptions { Seed = Rng.Hash(spec.Seed, (ulong)i, 77), Elements = s.Elements, MaxElements = s.MaxElements, Config = s.Config ?? cfg }),
            i, spec.DecisionSeconds)).ToList();
        // These tallies are indexed by player Id.
        var placed = w.Players.Select(_ => new SortedDictionary<string, int>()).ToList();
        var lost = w.Players.Select(_ => new SortedDictionary<string, int>()).ToList();
        var combat = w.Players.Select(_ => new List<int>()).ToList();
        var flux = w.Players.Select(_ => new List<int>()).ToList();
        var gained = w.Players.Select(_ => new List<int>()).ToList();
        var board = w.Players.Select(_ => new List<int>()).ToList();
        var income = w.Players.Select(_ => new List<int>()).ToList();
        var damageFluxSeries = w.Players.Select(_ => new SortedDictionary<string, List<double>>()).ToList();
        var coreDamageSeries = w.Players.Select(_ => new SortedDictionary<string, List<double>>()).ToList();
        var placedSeries = w.Players.Select(_ => new SortedDictionary<string, List<int>>()).ToList();
        // Turns one pulse's income into a per-minute rate. With a 5-second pulse this is 12, so a
        // last pulse of 40 reports 480.
        double perMinute = 60.0 / data.Balance.Economy.PulseSeconds;
        double nextSample = 60.0;
        MatchRecorder? recorder = onRecorded == null ? null
            : new(w, $"seed {spec.Seed}: {string.Join(" vs ", spec.Seats.Select(s => s.Agent))}", 15, setup);
        for (int i = 0; recorder != null && i < spec.Seats.Count; i++)
        {
            SeatSpec s = spec.Seats[i];
            // Uses the same options expression as the drivers, so the recorded seeds and configs
            // match what the agents actually ran with.
            recorder.RecordAgent(i, s.Agent,
                new AgentOptions { Seed = Rng.Hash(spec.Seed, (ulong)i, 77), Elements = s.Elements, MaxElements = s.MaxElements, Config = s.Config ?? cfg },
                spec.DecisionSeconds);
        }
        recorder?.Attach(sim);
        double timeout = spec.MaxMinutes * 60;
        // Tol absorbs rounding drift in the accumulated step time, so a time that lands on the
        // limit does not run one extra step.
        while (!w.GameOver && w.Time + Tol < timeout)
        {
            // Agents issue orders before the step so they act on this tick.
            foreach (AgentDriver d in agents) d.Update(sim);
            sim.Step();
            // Materialised once because the batch is read here and again by the recorder.
            List<SimEvent> batch = w.DrainEvents().ToList();
            foreach (SimEvent e in batch)
            {
                // Placements are credited to the owner of the built structure; an id that no
                // longer resolves to a structure is skipped.
                if (e is StructurePlacedEvent sp && w.GetStructure(sp.StructureId) is Structure built) Bump(placed[built.Owner], built.Def.Id);
                // Only destructions flagged Killed count as losses.
                if (e is StructureDestroyedEvent sd && sd.Killed) Bump(lost[sd.Owner], sd.DefId);
            }
            recorder?.Tick(w, batch);
            // The same tolerance keeps a sample from slipping to the next step when the time lands
            // just under a whole minute.
            if (w.Time + Tol >= nextSample)
            {
                foreach (Player p in w.Players)
                {
                    combat[p.Id].Add(w.Structures.Count(s => !s.Dead && s.Owner == p.Id && s.Def.Category is UnitCategory.Common or UnitCategory.Elemental));
                    flux[p.Id].Add((int)Math.Round(p.Flux));
                    gained[p.Id].Add((int)Math.Round(p.Stats.FluxGained));
                    board[p.Id].Add((int)Math.Round(w.Structures.Where(s => !s.Dead && s.Owner == p.Id && s.Def.Category != UnitCategory.Core).Sum(s => data.CostOf(s.Def))));
                    income[p.Id].Add((int)Math.Round(p.LastPulseIncome * perMinute));
                    // Sample index shared by every series of this player. combat gets exactly one
                    // entry per sample, so its count minus one is the current minute.
                    int at = combat[p.Id].Count - 1;
                    foreach ((string unit, (double hp, double f)) in p.Stats.DamageByUnit(data)) Track(damageFluxSeries[p.Id], unit, at, Math.Round(f, 1));
                    foreach ((string unit, double hp) in p.Stats.CoreDamageByUnit(data)) Track(coreDamageSeries[p.Id], unit, at, Math.Round(hp, 1));
                    foreach ((string def, int n) in placed[p.Id]) Track(placedSeries[p.Id], def, at, n);
                }
                nextSample += 60;
            }
        }
        MatchResult res = new() { Seed = spec.Seed, MapSeed = setup.Seed, Minutes = Math.Round(w.Time / 60, 2), TimedOut = !w.GameOver };
        List<double> scores = w.Players.Select(p => Evaluator.Side(w, p.Id, cfg).Total).ToList();
        if (w.GameOver) res.WinningTeam = w.WinningTeam;
        else
        {
            // Timed out: the team with the highest summed score wins; if the top two teams' totals are
            // equal, it's a draw (−1).
            List<(int team, double score)> byTeam = w.Players
                .GroupBy(p => p.Team).Select(g => (team: g.Key, score: g.Sum(p => scores[p.Id]))).OrderByDescending(t => t.score).ToList();
            // With only one team there is no runner-up to compare, so that team wins outright.
            res.WinningTeam = byTeam.Count > 1 && Math.Abs(byTeam[0].score - byTeam[1].score) < 1e-6 ? -1 : byTeam[0].team;
        }
        foreach (Player p in w.Players)
        {
            // Damage per unit, both in HP and in flux.
            SortedDictionary<string, (double hp, double flux)> dmg = p.Stats.DamageByUnit(data);
            SortedDictionary<string, double> damageHp = new(dmg.ToDictionary(x => x.Key, x => Math.Round(x.Value.hp, 2)));
            SortedDictionary<string, double> damageFlux = new(dmg.ToDictionary(x => x.Key, x => Math.Round(x.Value.flux, 1)));
            res.Players.Add(new PlayerResult
            {
                Id = p.Id, Agent = spec.Seats[p.Id].Agent, Team = p.Team,
                Elements = p.Tech.Elements.Select(t => t.Element.ToString()).ToList(), Eliminated = p.Eliminated, EliminatedAt = Math.Round(p.Stats.EliminatedAt, 1), FluxGained = Math.Round(p.Stats.FluxGained), FluxSpent = Math.Round(p.Stats.FluxSpent),
                CombatPlaced = p.Stats.CombatPlaced, InfraPlaced = p.Stats.InfraPlaced, UnitsLost = p.Stats.UnitsLost, FinalScore = Math.Round(scores[p.Id], 1),
                Territory = Evaluator.InfluencedLand(w, p.Id),
                Placed = placed[p.Id], Lost = lost[p.Id], DamageHp = damageHp, DamageFlux = damageFlux,
                CoreDamageHp = new(p.Stats.CoreDamageByUnit(data).ToDictionary(x => x.Key, x => Math.Round(x.Value, 2))),
                // The air-interception tallies.
                AirDamageHp = new(p.Stats.AirDamageBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Hp, 2))),
                FlyersDowned = new(p.Stats.AirDamageBy.ToDictionary(x => x.Key, x => x.Value.Downed)),
                NegatedHp = new(p.Stats.NegatedBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Immune + x.Value.Shielded, 2))),
                TowerTakenHp = new(p.Stats.TowerDamageBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Taken, 2))),
                TowerInterceptedHp = new(p.Stats.TowerDamageBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Intercepted, 2))),
                TowerCoverHp = new(p.Stats.TowerCoverBy.GroupBy(x => x.Key.Tower + "|" + x.Key.Unit)
                    .ToDictionary(g => g.Key, g => Math.Round(g.Sum(x => x.Value), 2))),
                // Per tower, its dominant unit|purpose kind by covered HP; then the number of towers per kind.
                TowerPurposes = new(p.Stats.TowerCoverBy.GroupBy(x => x.Key.Tower)
                    .Select(g => g.GroupBy(x => x.Key.Unit + "|" + string.Join('|', x.Key.Purpose.Split('|')[..2]))
                        .MaxBy(h => h.Sum(x => x.Value))!.Key)
                    .GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count())),
                CombatUnitsByMinute = combat[p.Id], FluxByMinute = flux[p.Id], GainedByMinute = gained[p.Id], BoardByMinute = board[p.Id], IncomeByMinute = income[p.Id],
                DamageFluxByMinute = damageFluxSeries[p.Id], CoreDamageHpByMinute = coreDamageSeries[p.Id], PlacedByMinute = placedSeries[p.Id]
            });
        }
        // The recorder is handed over only after the result is complete.
        if (recorder != null) onRecorded!(recorder);
        return res;
    }

    private static void Bump(SortedDictionary<string, int> d, string key) => d[key] = d.GetValueOrDefault(key) + 1;

    /// <summary>
    /// Builds a per-key series aligned to the sample index: a key first seen at sample 3 becomes
    /// [0, 0, 0, v], so every series lines up with the minute lists.
    /// </summary>
    private static void Track<T>(SortedDictionary<string, List<T>> d, string key, int minute, T value) where T : struct
    {
        if (!d.TryGetValue(key, out List<T>? list)) d[key] = list = new List<T>();
        while (list.Count < minute) list.Add(default);
        list.Add(value);
    }
}
