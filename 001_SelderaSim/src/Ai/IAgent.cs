namespace Seldera.Sim.Ai;

/// <summary>
/// A match's controller: supplies commands for a controlled player.
/// </summary>
public interface IAgent
{
    /// <summary>
    /// The interface is read-only here and sets no uniqueness rule for names.
    /// </summary>
    string Name { get; }

    /// <summary>The commands this agent wants for one player this tick.</summary>
    System.Collections.Generic.IEnumerable<Command> Decide(World world, int playerId);
}
