using System.Linq;

namespace Seldera.Sim
{
    /// <summary>Base of every event the simulation raises.</summary>
    public abstract record SimEvent;
    /// <summary>The answer to one submitted command.</summary>
    public sealed record CommandResultEvent(int PlayerId, bool Ok, string Message) : SimEvent;
    public sealed record StructurePlacedEvent(int StructureId) : SimEvent;
    public sealed record StructureCompletedEvent(int StructureId) : SimEvent;
    /// <summary>A scenario entered its stage Index.</summary>
    public sealed record ScenarioStageEvent(string Scenario, string Stage, int Index) : SimEvent;
    /// <summary>
    /// structure destroyed — Killed defaults to true, so a removal that is not a kill must pass
    /// false explicitly.
    /// </summary>
    public sealed record StructureDestroyedEvent(int StructureId, int Owner, string DefId, int X, int Y, int Size, double Refund, bool Killed = true) : SimEvent;
    // shot — weapon fired from sourceId toward dir.
    public sealed record ShotEvent(int SourceId, string Visual, V2 From, V2 Dir) : SimEvent;
    // impact — projectile hit at pos. Immune/blocked report the reason.
    public sealed record ImpactEvent(string Visual, V2 Pos, double Damage, bool Blocked, bool Immune, bool OnFlyer) : SimEvent;
    /// <summary>
    /// flyer destroyed — ShotDown is false when the flyer was lost without being shot.
    /// </summary>
    public sealed record FlyerDestroyedEvent(int FlyerId, string DefId, V2 Pos, bool ShotDown) : SimEvent;
    public sealed record IncomeEvent(int PlayerId, double Amount) : SimEvent;
    public sealed record NodeSpawnedEvent(int NodeId) : SimEvent;
    public sealed record NodeRemovedEvent(int NodeId) : SimEvent;
    public sealed record PlayerEliminatedEvent(int PlayerId) : SimEvent;

    /// <summary>A match ended; carries the winning team.</summary>
    public sealed record GameOverEvent(int WinningTeam) : SimEvent;

    /// <summary>
    /// Carries no fields, because its arrival alone is the signal.
    /// </summary>
    public sealed record SecondElementOpenedEvent : SimEvent;
}
