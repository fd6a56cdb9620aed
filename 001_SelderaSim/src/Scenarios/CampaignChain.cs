/*
 * Describes one campaign chain: its missions, whether they must be played in list order, and the
 * chains or whole sections that must finish first.
 */
namespace Seldera.Sim.Scenarios;

public sealed class CampaignChain
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public System.Collections.Generic.List<Element> Elements { get; set; } = new();
    public bool Ordered { get; set; } = true;
    /// <summary>Other chain ids, or section:Id for a whole section.</summary>
    public System.Collections.Generic.List<string> Requires { get; set; } = new();
    public System.Collections.Generic.List<CampaignMission> Missions { get; set; } = new();
}
