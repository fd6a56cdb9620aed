/*
 * One section's contract offer; validation needs a defined element, a title and an employer.
 */
namespace Seldera.Sim.Scenarios;

public sealed class CampaignContractOffer
{
    public string Title { get; set; } = "";
    public string Employer { get; set; } = "";
    public Element Element { get; set; }
    public string Summary { get; set; } = "";
}
