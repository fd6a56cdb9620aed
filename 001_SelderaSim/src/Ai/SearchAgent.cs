/*
 * Decides a player's commands by comparing candidate plans in short simulated futures. Between
 * decisions Decide returns nothing. At each decision it asks the heuristic UtilityAgent for its
 * choice and returns it unchanged if that choice holds anything but placements. Otherwise it
 * gathers candidates: the heuristic's plan, an empty plan, and single affordable placements the
 * heuristic scored above zero. Each candidate is rolled forward for HorizonSeconds with every
 * surviving player driven by a noise-free UtilityAgent, then scored by Evaluator; the highest
 * score wins, and LastOptions keeps every score.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim.Ai;

/// <summary>
/// Strategy-search layer above the heuristic. The heuristic UtilityAgent remains the
/// fast default policy; this agent periodically searches bounded high-level plans,
/// rolls them forward with the real <see cref="Simulation"/>, and chooses the plan
/// with the best evaluation at the end of the horizon.
/// </summary>
public sealed class SearchAgent : IAgent
{
    private readonly AgentOptions _o;
    private readonly SearchConfig _s;
    private readonly UtilityAgent _base;
    private double _next;
    private int _decision;
    public string Name => "search";
    /// <summary>
    /// Rollout players decide every 4 seconds, take at most 3 actions each time and use zero noise.
    /// </summary>
    private readonly Difficulty _rolloutDifficulty = new() { DecisionSeconds = 4.0, Noise = 0.0, MaxActions = 3 };

    /// <summary>Scored high-level alternatives from the most recent real decision.</summary>
    public List<(List<Command> Plan, double Score)> LastOptions { get; } = new List<(List<Command> Plan, double Score)>();

    public SearchAgent(AgentOptions o)
    {
        _o = o; _s = o.Config.Search;
        // The as-cast gives null when the configured rollout agent is not a UtilityAgent, which
        // triggers the exception.
        _base = Agents.Create(_s.RolloutAgent, o) as UtilityAgent
            ?? throw new ArgumentException($"search.rolloutAgent must be a utility agent, not '{_s.RolloutAgent}'");
    }

    public IEnumerable<Command> Decide(World w, int playerId)
    {
        // The 1e-9 tolerance keeps a decision that falls due exactly at _next from being skipped
        // by rounding.
        if (w.Time + 1e-9 < _next) return Array.Empty<Command>();
        _next = w.Time + _s.DecisionSeconds;
        _decision++;
        LastOptions.Clear();

        var heuristic = _base.Choose(w, playerId);
        if (heuristic.Any(c => c is not PlaceCommand)) return heuristic; // non-placement orders: keep heuristic

        // The empty plan is a do-nothing baseline that the other plans must beat.
        var plans = new List<List<Command>> { heuristic, new List<Command>() };
        foreach (var (c, s) in _base.Explain(w, playerId))
        {
            // The cap counts the two fixed plans, so Alternatives = 3 allows at most 5 plans.
            if (plans.Count >= 2 + _s.Alternatives) break;
            if (c.Kind != ActKind.Idle && s > 0 && c.Affordable &&
                !plans.Any(p => p.Count == 1 && p[0] == c.Command))
                plans.Add(new List<Command> { c.Command });
        }
        // With no alternatives and an empty heuristic plan, both candidates are empty, so rollouts
        // would be wasted.
        if (plans.Count <= 2 && heuristic.Count == 0) return heuristic;

        var best = heuristic; double bestScore = double.NegativeInfinity;
        foreach (var plan in plans)
        {
            double score = Rollout(w, playerId, plan);
            LastOptions.Add((plan, score));
            // Only a gain above 1e-9 replaces the best, so ties keep the earlier plan, with the
            // heuristic's plan first.
            if (score > bestScore + 1e-9) { bestScore = score; best = plan; }
        }
        return best;
    }

    private double Rollout(World w, int playerId, List<Command> first)
    {
        Simulation sim = Simulation.FromWorld(w); World world = sim.World;
        // Each first-plan command is stamped with the searching player's id.
        foreach (var c in first) sim.Enqueue(c with { PlayerId = playerId });
        // The seed depends only on the agent seed and the decision count, so all plans in one
        // decision share random streams and differ only by their first plan.
        ulong seed = Rng.Hash(_o.Seed, (ulong)_decision, 991);

        // Once the game is 60 seconds past the second-element opening, opponents are capped at
        // their current element count; before that they get no cap.
        double settled = world.Data.Balance.Tech.SecondElementOpeningSeconds + 60;
        var ai = world.Players.Where(p => !p.Eliminated).Select(p => new AgentDriver(
            new UtilityAgent(new AgentOptions
            {
                Seed = Rng.Hash(seed, (ulong)p.Id),
                Config = _o.Config,
                Elements = p.Id == playerId ? _o.Elements : new List<Element>(),
                MaxElements = p.Id == playerId ? _o.MaxElements : (world.Time > settled ? p.Tech.Elements.Count : null)
            }, "balanced", "advanced", _rolloutDifficulty),
            p.Id, 0.5, world.Time + 1)).ToList();
        double stop = world.Time + _s.HorizonSeconds;
        while (world.Time < stop && !world.GameOver)
        {
            foreach (var d in ai) d.Update(sim);
            sim.Step(); world.Events.Clear();
        }
        // The end state is scored from the searching player's side.
        return Evaluator.Evaluate(world, playerId, _o.Config);
    }
}
