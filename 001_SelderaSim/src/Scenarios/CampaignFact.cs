namespace Seldera.Sim.Scenarios;

/// <summary>
/// Named checkpoint, met once enough listed missions are completed.
/// </summary>
public sealed class CampaignFact
{
    /// <summary>Missions that prove the fact.</summary>
    public System.Collections.Generic.List<string> Missions { get; set; } = new();
    /// <summary>Defaults to all listed missions when omitted.</summary>
    public int? Minimum { get; set; }
}
