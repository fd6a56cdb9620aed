/*
 * Plays a world snapshot forward for a fixed horizon, with an agent driving every seat, to measure
 * how one player's plan turns out. The plan's immediate commands are queued up front. An optional
 * saving goal holds back the probed player's own agent until its commands are affordable, or until
 * the goal fails or its wait runs out. A CommandApplied handler tallies the probed player's
 * rejections and placements as the simulation steps. Afterwards, flux totals are reported as
 * changes from the snapshot, alongside an evaluation of the final world.
 */
namespace Seldera.Sim.Ai;

/// <summary>
/// BuyNow is queued at once; SaveFor, when set, is the candidate the probed player saves up for.
/// </summary>
public sealed record ProbePlan(string Name, IReadOnlyList<Command> BuyNow, Candidate? SaveFor = null);

/// <summary>
/// Filled in by DecisionProbe.Run; Placed counts successful placements per unit id.
/// </summary>
public sealed class ProbeResult
{
    public double? PurchasedAfterSeconds { get; set; }
    public string Plan { get; init; } = "";
    public string ReservationOutcome { get; set; } = "none";
    public double ElapsedSeconds { get; set; }
    public bool GameOver { get; set; }
    public int WinningTeam { get; set; }
    public double Evaluation { get; set; }
    public double Flux { get; set; }
    public double FluxSpent { get; set; }
    public double FluxGained { get; set; }
    public double OwnCoreHp { get; set; }
    public double EnemyCoreHp { get; set; }
    public int RejectedCommands { get; set; }
    public Dictionary<string, int> Placed { get; } = new();
}

public static class DecisionProbe
{
    public static ProbeResult Run(
        World snapshot,
        int playerId,
        IReadOnlyList<SeatSpec> seats,
        AiConfig config,
        ProbePlan plan,
        double horizonSeconds,
        double maxWaitSeconds = 60,
        ulong seed = 1,
        double decisionSeconds = 2.0)
    {
        if (!snapshot.Started || snapshot.GameOver)
        {
            throw new ArgumentException("Probe needs an active match.");
        }
        // Ids are range-checked against the player count, and the probed player must still be in
        // play.
        if (playerId < 0 || playerId >= snapshot.Players.Count || snapshot.PlayerById(playerId).Eliminated)
        {
            throw new ArgumentOutOfRangeException(nameof(playerId));
        }
        // Seat i becomes the driver for player i, so the seat list must line up with the player
        // list.
        if (seats.Count != snapshot.Players.Count)
        {
            throw new ArgumentException("One policy per seat is required.");
        }
        // Every bad timing argument is reported under horizonSeconds. A maxWaitSeconds of 0 is
        // allowed: an unaffordable goal then expires on the first tick.
        if (!double.IsFinite(horizonSeconds) || horizonSeconds <= 0 || !double.IsFinite(maxWaitSeconds)
            || maxWaitSeconds < 0 || !double.IsFinite(decisionSeconds) || decisionSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(horizonSeconds));
        }

        var sim = Simulation.FromWorld(snapshot);
        var world = sim.World;
        // Events are cleared before the loop and after each step so they never pile up across
        // ticks.
        world.Events.Clear();
        var me = world.PlayerById(playerId);
        var result = new ProbeResult { Plan = plan.Name };
        double startTime = world.Time;
        // Baselines so the result reports only flux spent and gained during the probe.
        double startSpent = me.Stats.FluxSpent, startGained = me.Stats.FluxGained;
        // Each seat gets its own seed derived from the probe seed and its index, so runs repeat
        // exactly for a given seed. A seat's own Config overrides the shared one. Every driver
        // first decides one decisionSeconds after the start.
        var drivers = seats.Select((seat, i) => new AgentDriver(
            Agents.Create(seat.Agent, new AgentOptions
            {
                Seed = Rng.Hash(seed, (ulong)i, 77, 0),
                Config = seat.Config ?? config,
                Elements = seat.Elements,
                MaxElements = seat.MaxElements
            }),
            i,
            decisionSeconds,
            startTime + decisionSeconds))
            .ToList();
        // Without a saving goal, ReservationOutcome stays "none".
        bool waiting = plan.SaveFor is not null;
        var reservedCommands = new List<Command>();
        if (waiting)
        {
            result.ReservationOutcome = "waiting";
        }
        foreach (var command in plan.BuyNow)
            sim.Enqueue(command with { PlayerId = playerId });
        // Only the probed player's commands are tracked. Reserved commands are matched by
        // reference, because the exact instances enqueued for the reservation are stored. A
        // rejected reservation clears the recorded purchase time.
        sim.CommandApplied += (command, ok, _) =>
        {
            if (command.PlayerId != playerId)
            {
                return;
            }
            if (!ok)
            {
                result.RejectedCommands++;
                if (reservedCommands.Any(r => ReferenceEquals(r, command)))
                {
                    result.ReservationOutcome = "purchase-rejected";
                    result.PurchasedAfterSeconds = null;
                }
                return;
            }
            if (command is PlaceCommand place)
            {
                result.Placed[place.UnitId] = result.Placed.GetValueOrDefault(place.UnitId) + 1;
            }
        };

        // The 1e-6 tolerance stops accumulated time drift from adding one extra step at the
        // horizon.
        while (world.Time - startTime < horizonSeconds - 1e-6 && !world.GameOver)
        {
            // Other seats always act; the probed player's agent is silenced while it saves.
            bool agentTurn = !waiting;
            if (waiting)
            {
                var goal = plan.SaveFor!;
                // When the goal has a cover, both commands must be placed and paid for together.
                var required = goal.Cover is null ? new[] { goal.Command } : [goal.Command, goal.Cover.Command];
                string? failure = null;
                double reservationCost = 0;
                // Fails only if the goal listed targets and every one is gone; an empty target
                // list never fails here.
                if (goal.Targets.Count > 0 && goal.Targets.All(id => world.GetStructure(id) is null))
                {
                    failure = "targets-gone";
                }
                foreach (var command in required)
                {
                    if (command is not PlaceCommand place || !world.Data.Units.TryGetValue(place.UnitId, out var unit))
                    {
                        failure = "invalid-command";
                        break;
                    }
                    var valid = Placement.Validate(world, playerId, unit, place.X, place.Y);
                    reservationCost += valid.Cost;
                    // Lacking flux is expected while saving, so only other placement errors end
                    // the wait.
                    if (valid.Errors.Any(e => e != PlaceError.InsufficientFlux))
                    {
                        failure = "invalid-placement";
                    }
                }
                // On failure the agent takes over in this same tick.
                if (failure is not null)
                {
                    result.ReservationOutcome = failure;
                    waiting = false;
                    agentTurn = true;
                }
                else if (me.Flux + 1e-9 >= reservationCost)
                {
                    // The agent stays idle for the purchase tick and resumes on the next
                    // iteration.
                    foreach (var command in required)
                    {
                        var c = command with { PlayerId = playerId };
                        reservedCommands.Add(c);
                        sim.Enqueue(c);
                    }
                    result.ReservationOutcome = "purchased";
                    result.PurchasedAfterSeconds = world.Time - startTime;
                    waiting = false;
                }
                else if (world.Time - startTime >= maxWaitSeconds - 1e-6)
                {
                    result.ReservationOutcome = "wait-expired";
                    waiting = false;
                    agentTurn = true;
                }
            }
            foreach (var driver in drivers)
            {
                if (driver.PlayerId != playerId || agentTurn)
                {
                    driver.Update(sim);
                }
            }
            sim.Step();
            world.Events.Clear();
        }
        // Still waiting means the loop ended first; the outcome records whether the match or the
        // horizon ended it.
        if (waiting)
        {
            result.ReservationOutcome = world.GameOver ? "match-ended" : "horizon-ended";
        }

        result.ElapsedSeconds = world.Time - startTime;
        result.GameOver = world.GameOver;
        result.WinningTeam = world.WinningTeam;
        // Scored with the shared config, not any per-seat override.
        result.Evaluation = Evaluator.Evaluate(world, playerId, config);
        result.Flux = me.Flux;
        result.FluxSpent = me.Stats.FluxSpent - startSpent;
        result.FluxGained = me.Stats.FluxGained - startGained;
        result.OwnCoreHp = world.GetStructure(me.CoreId)?.Hp ?? 0;
        // Sums over every player on other teams, eliminated or not; a missing core counts as 0.
        result.EnemyCoreHp = world.Players.Where(p => p.Team != me.Team).Sum(p => world.GetStructure(p.CoreId)?.Hp ?? 0);
        return result;
    }
}
