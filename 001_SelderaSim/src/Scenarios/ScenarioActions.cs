namespace Seldera.Sim.Scenarios;

/// <summary>What an authored scenario action does.</summary>
public enum ScenarioActionKind
{
    /// <summary>
    /// Values follow declaration order, so append new actions to keep existing numbers.
    /// </summary>
    Spawn,
    Remove,
    AttemptBuild,
    GrantFlux,
    Message,
    GrantElement,
    OpenSecondElement,
    Wake,
    Sleep,
    AddBuildZone,
    RemoveBuildZone,
    SpawnCrystal,
    Focus,
    Win,
    Fail,
    SetIncome,
    Unlock,
    Comms,
    NextStage,
    RemoveCrystal,
    AdjustMeter,
    AreaDamage,
    AddMarker,
    RemoveMarker,
    Withdraw
}

/// <summary>How a scenario radio transmission appears while playing.</summary>
public enum ScenarioCommsMode
{
    /// <summary>
    /// Radio is zero, so it is the default mode.
    /// </summary>
    Radio,
    Paused,
    Alert,
    /// <summary>Starts only when the channel is idle; otherwise waits in the queue.</summary>
    Background
}
