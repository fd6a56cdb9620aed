/*
 * A conversation that plays when one mission first brings Count chains of Section complete.
 */
namespace Seldera.Sim.Scenarios;

public sealed class CampaignIntermission
{
    public string Id { get; set; } = "";
    public string Section { get; set; } = "";
    public int Count { get; set; }
    public string Conversation { get; set; } = "";
}
