using System.Threading.Tasks;

namespace Seldera.Sim.Ai;

/// <summary>
/// Drop-in AI for a player slot. Runs on the flow tick: every `IntervalSeconds` it asks the agent
/// for commands given the *current* world and queues them — the simulated input lag.
/// Between decisions the AI does nothing (no per-tick replanning).
/// </summary>
public sealed class AgentDriver
{
    /// <summary>
    /// Game time at which the next decision is due. It advances from the moment a decision starts,
    /// not from when a background result arrives.
    /// </summary>
    private double _next;
    private Task<List<Command>>? _pending;

    public IAgent Agent { get; }
    public int PlayerId { get; }
    public double IntervalSeconds { get; }
    /// <summary>Run the thinking off the frame, on a snapshot taken the instant the decision is
    /// due. The result surfaces a little later; an elimination in between drops it.</summary>
    public bool Background { get; init; }
    public bool Deciding => _pending is { IsCompleted: false };

    public AgentDriver(IAgent agent, int playerId, double intervalSeconds = 2.0, double firstDecisionAt = 0)
    {
        Agent = agent;
        PlayerId = playerId;
        IntervalSeconds = intervalSeconds;
        _next = firstDecisionAt;
    }

    /// <summary>Call once per tick, after queueing the human's commands for that tick.</summary>
    public void Update(Simulation sim)
    {
        var w = sim.World;
        if (_pending is { } p)
        {
            // At most one background decision is in flight. While it runs, no new decision starts,
            // even if `_next` has passed.
            if (!p.IsCompleted) return;
            // The result is collected on the first tick after completion. If the task faulted, its
            // exception is rethrown here on the simulation thread.
            var commands = p.GetAwaiter().GetResult();
            _pending = null;
            // The result is dropped if the game ended or this player was eliminated after the
            // snapshot was taken.
            if (!w.GameOver && !w.PlayerById(PlayerId).Eliminated)
                Queue(sim, commands);
        }
        if (!w.Started || w.GameOver || w.PlayerById(PlayerId).Eliminated) return;
        // A tiny tolerance, so accumulated floating time such as 1.9999999999 still fires a
        // decision due at 2.0.
        if (w.Time + 1e-9 < _next) return;
        // Dormant players stop deciding.
        if (sim.Scenario?.IsDormant(PlayerId) == true) return;
        // The next observation is scheduled at this moment, deterministically — waiting can shift
        // the world (a background run races the flow clock) but never the game.
        _next = w.Time + IntervalSeconds;
        if (Background)
        {
            var agent = Agent;
            // The agent reads a clone, so the task never touches the live world while ticks keep
            // mutating it.
            var snapshot = w.Clone();
            var id = PlayerId;
            // ToList inside the task forces the agent's lazy sequence to run off the frame, not
            // later in Queue.
            _pending = Task.Run(() => agent.Decide(snapshot, id).ToList());
            return;
        }
        Queue(sim, Agent.Decide(w, PlayerId));
    }

    private void Queue(Simulation sim, IEnumerable<Command> commands)
    {
        foreach (var cmd in commands)
            sim.Enqueue(cmd with { PlayerId = PlayerId });
    }
}
