namespace Seldera.Sim.Ai;

/// <summary>Which decision a scored candidate represents.</summary>
public enum CandidateKind
{
    /// <summary>
    /// Tech is zero, so an unset candidate reads as Tech.
    /// </summary>
    Tech,
    Nodejack,
    Relay,
    Beacon,
    Attack,
    Defend,
    Tower
}
