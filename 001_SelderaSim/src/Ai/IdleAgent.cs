namespace Seldera.Sim.Ai;

/// <summary>Does nothing. The floor that any competent agent must clearly beat.</summary>
public sealed class IdleAgent : IAgent
{
    public string Name => "idle";
    /// <summary>
    /// An empty sequence every time, so the driver queues nothing.
    /// </summary>
    public IEnumerable<Command> Decide(World world, int playerId) => [];
}
