namespace Seldera.Sim.Scenarios;

public sealed class CampaignSection
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// Completed chains here drive intermissions, branch conditions and section: requirements.
    /// </summary>
    public System.Collections.Generic.List<CampaignChain> Chains { get; set; } = new();
    public System.Collections.Generic.List<CampaignContractOffer> Offers { get; set; } = new();
}
