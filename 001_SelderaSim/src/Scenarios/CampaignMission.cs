namespace Seldera.Sim.Scenarios;

/// <summary>
/// Id must be unique across the campaign and have a scenario file.
/// </summary>
public sealed class CampaignMission
{
    public string Id { get; set; } = "";
    /// <summary>Other mission ids that must be won before this
    /// mission can be played, in any order.</summary>
    public System.Collections.Generic.List<string> Requires { get; set; } = new();
    public System.Collections.Generic.List<string> Rewards { get; set; } = new();
}
