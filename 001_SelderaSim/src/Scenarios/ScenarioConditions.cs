namespace Seldera.Sim.Scenarios;

/// <summary>What an authored scenario condition watches for.</summary>
public enum ScenarioConditionKind
{
    /// <summary>
    /// Values follow declaration order, so append new kinds to keep existing numbering.
    /// </summary>
    Built,
    Destroyed,
    Influence,
    Claimed,
    AirKills,
    TowerAbsorbed,
    DeniedBuild,
    Elapsed,
    HealthBelow,
    ClearIsland,
    AnyOf,
    FluxAtLeast,
    Eliminated,
    Standing,
    Mined,
    Held,
    NoneOf,
    MeterAtLeast,
    Sampled,
    Engaged,
    CannotAffordBuild,
    TriggerFired,
    AllOf
}

/// <summary>Rising/falling handling for a latched scenario condition.</summary>
public enum ScenarioTriggerEdge
{
    /// <summary>
    /// Level is zero, so it is the default edge.
    /// </summary>
    Level,
    Rising,
    Falling
}
