/*
 * Checks which dialogue line conditions hold given completed missions, flags, campaign facts,
 * chains, branch counts and milestones. Each condition is checked both with and without a campaign
 * manifest. A small inline manifest keeps the expected results easy to trace by hand.
 */
using Seldera.Sim.Scenarios;

namespace Seldera.Tests.Scenarios;

public class DialogueConditionTests
{
    /// <summary>
    /// The veteran fact needs at least 1 of first-contact and side. The basics chain holds two
    /// missions, and the extra chain holds one.
    /// </summary>
    static readonly CampaignManifest Campaign = CampaignManifest.Load("""
        {
          "sections": [ { "id": "tutorials", "chains": [
            { "id": "basics", "missions": [ { "id": "first-contact" }, { "id": "beyond-the-front" } ] },
            { "id": "extra", "missions": [ { "id": "side" } ] } ] } ],
          "facts": { "veteran": { "missions": [ "first-contact", "side" ], "minimum": 1 } },
          "flags": [ "warned" ]
        }
        """);

    static readonly HashSet<string> Flags = ["warned"];

    /// <summary>
    /// The milestone callback ignores its argument and returns the fixed reached value.
    /// </summary>
    static bool Says(ScenarioDialogueLine line, string[] completed, CampaignManifest? campaign = null, bool reached = false)
        => line.Says(completed.ToHashSet(), _ => reached, campaign, Flags);

    [Fact]
    public void MissionAndFlagConditionsHoldWithoutACampaign()
    {
        Assert.True(Says(new() { IfCompleted = ["first-contact"], IfFlags = ["warned"] }, ["first-contact"]));
        Assert.False(Says(new() { IfCompleted = ["first-contact"] }, []));
        Assert.False(Says(new() { UnlessCompleted = ["first-contact"] }, ["first-contact"]));
        Assert.False(Says(new() { UnlessFlags = ["warned"] }, []));
        // Campaign-dependent conditions are unmet outside a campaign.
        Assert.False(Says(new() { IfFacts = ["veteran"] }, ["first-contact"]));
        Assert.True(Says(new() { UnlessFacts = ["veteran"] }, ["first-contact"]));
    }

    [Fact]
    public void CampaignConditionsReadFactsChainsBranchesAndMilestones()
    {
        Assert.True(Says(new() { IfFacts = ["veteran"] }, ["side"], Campaign));
        Assert.False(Says(new() { IfChains = ["basics"] }, ["first-contact"], Campaign));
        Assert.True(Says(new() { IfChains = ["basics"] }, ["first-contact", "beyond-the-front"], Campaign));
        // A branch count of exactly one holds with only side done (one chain). It fails once
        // basics is also complete, giving two chains.
        var oneBranch = new ScenarioDialogueLine { BranchSection = "tutorials", MinBranches = 1, MaxBranches = 1 };
        Assert.True(Says(oneBranch, ["side"], Campaign));
        Assert.False(Says(oneBranch, ["side", "first-contact", "beyond-the-front"], Campaign));
        var milestone = new ScenarioDialogueLine { OnReaching = new() { Section = "tutorials", Count = 1 } };
        Assert.False(Says(milestone, [], Campaign));
        Assert.True(Says(milestone, [], Campaign, reached: true));
        // A null milestone callback leaves the milestone unmet.
        Assert.False(milestone.Says(new HashSet<string>(), null, Campaign, Flags));
    }
}
