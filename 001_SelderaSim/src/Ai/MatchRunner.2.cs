using System;
using System.Collections.Generic;
using System.Linq;
using Seldera.Sim.Telemetry;

namespace Seldera.Sim.Ai;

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
        var dmgF = w.Players.Select(_ => new SortedDictionary<string, List<double>>()).ToList();
        var coreH = w.Players.Select(_ => new SortedDictionary<string, List<double>>()).ToList();
        var placedT = w.Players.Select(_ => new SortedDictionary<string, List<int>>()).ToList();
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
                    combat[p.Id].Add(w.Structures.Count(s => !s.Dead && s.Owner == p.Id && s.Def.Category is UnitCategory.Ground or UnitCategory.Air));
                    flux[p.Id].Add((int)Math.Round(p.Flux));
                    gained[p.Id].Add((int)Math.Round(p.Stats.FluxGained));
                    board[p.Id].Add((int)Math.Round(w.Structures.Where(s => !s.Dead && s.Owner == p.Id && s.Def.Category != UnitCategory.Core).Sum(s => data.CostOf(s.Def))));
                    income[p.Id].Add((int)Math.Round(p.LastPulseIncome * perMinute));
                    // Sample index shared by every series of this player. combat gets exactly one
                    // entry per sample, so its count minus one is the current minute.
                    int at = combat[p.Id].Count - 1;
                    foreach ((string unit, (double hp, double f)) in p.Stats.DamageByUnit(data)) Track(dmgF[p.Id], unit, at, Math.Round(f, 1));
                    foreach ((string unit, double hp) in p.Stats.CoreDamageByUnit(data)) Track(coreH[p.Id], unit, at, Math.Round(hp, 1));
                    foreach ((string def, int n) in placed[p.Id]) Track(placedT[p.Id], def, at, n);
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
            SortedDictionary<string, double> dmgT = new(dmg.ToDictionary(x => x.Key, x => Math.Round(x.Value.hp, 2)));
            SortedDictionary<string, double> dmgFT = new(dmg.ToDictionary(x => x.Key, x => Math.Round(x.Value.flux, 1)));
            res.Players.Add(new PlayerResult
            {
                Id = p.Id, Agent = spec.Seats[p.Id].Agent, Team = p.Team,
                Elements = p.Tech.Elements.Select(t => t.Element.ToString()).ToList(), Eliminated = p.Eliminated, EliminatedAt = Math.Round(p.Stats.EliminatedAt, 1), FluxGained = Math.Round(p.Stats.FluxGained), FluxSpent = Math.Round(p.Stats.FluxSpent),
                CombatPlaced = p.Stats.CombatPlaced, InfraPlaced = p.Stats.InfraPlaced, UnitsLost = p.Stats.UnitsLost, FinalScore = Math.Round(scores[p.Id], 1),
                Territory = Evaluator.InfluencedLand(w, p.Id),
                Placed = placed[p.Id], Lost = lost[p.Id], DamageHp = dmgT, DamageFlux = dmgFT,
                CoreDamageHp = new(p.Stats.CoreDamageByUnit(data).ToDictionary(x => x.Key, x => Math.Round(x.Value, 2))),
                // The air-interception tallies.
                AirDamageHp = new(p.Stats.AirDamageBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Hp, 2))),
                FlyersDowned = new(p.Stats.AirDamageBy.ToDictionary(x => x.Key, x => x.Value.Downed)),
                NegatedHp = new(p.Stats.NegatedBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Credited + x.Value.Excess, 2))),
                TowerTakenHp = new(p.Stats.TowerDamageBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Credited, 2))),
                TowerInterceptedHp = new(p.Stats.TowerDamageBy.ToDictionary(x => x.Key, x => Math.Round(x.Value.Excess, 2))),
                TowerCoverHp = new(p.Stats.TowerCoverBy.GroupBy(x => x.Key.Tower + "|" + x.Key.Unit)
                    .ToDictionary(g => g.Key, g => Math.Round(g.Sum(x => x.Value), 2))),
                // Per tower, its dominant unit|purpose kind by covered HP; then the number of towers per kind.
                TowerPurposes = new(p.Stats.TowerCoverBy.GroupBy(x => x.Key.Tower)
                    .Select(g => g.GroupBy(x => x.Key.Unit + "|" + string.Join('|', x.Key.Purpose.Split('|')[..2]))
                        .MaxBy(h => h.Sum(x => x.Value))!.Key)
                    .GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count())),
                CombatUnitsByMinute = combat[p.Id], FluxByMinute = flux[p.Id], GainedByMinute = gained[p.Id], BoardByMinute = board[p.Id], IncomeByMinute = income[p.Id],
                DamageFluxByMinute = dmgF[p.Id], CoreDamageHpByMinute = coreH[p.Id], PlacedByMinute = placedT[p.Id]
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
