/*
 * Loads the shipped campaign manifest and mission files, then plays missions through
 * ScenarioRuntime until they finish or run out of time. The tests check outcomes, stage state and
 * objective conditions, and how missions open as others are completed. The last test drives
 * ScenarioCommsPlayer through a mission's briefing, a blocking line, the debrief and a pending
 * intermission. The manifest is loaded once into a static field, and every test shares it.
 */
using Seldera.Sim;
using Seldera.Sim.Scenarios;

namespace Seldera.Tests.Scenarios;

/// <summary>The shipped campaign, loaded and played the way the client's Campaigns and GameSession do.</summary>
public class CampaignTests
{
    static readonly CampaignManifest Campaign = CampaignManifest.Load(TestData.Read("campaigns/campaign.json"));

    /// <summary>
    /// Referenced files are resolved relative to the campaigns folder. Each mission's presentation
    /// is also checked against the manifest before use.
    /// </summary>
    static ScenarioDefinition Mission(string id)
    {
        var definition = ScenarioDefinition.Load(TestData.Read($"campaigns/{id}.json"), name => TestData.Read("campaigns/" + name));
        Campaign.ValidatePresentation(definition.Presentation);
        return definition;
    }

    /// <summary>
    /// The commands are all queued before the first step, so they run on the opening tick. The loop
    /// stops when the scenario finishes or when world time reaches the limit, so a mission that
    /// never ends still returns its state.
    /// </summary>
    static ScenarioRuntime Play(string id, double seconds, params Command[] commands)
    {
        var sim = ScenarioRuntime.Create(TestData.Game(), Mission(id));
        foreach (var command in commands) sim.Enqueue(command);
        while (!sim.Scenario!.Finished && sim.World.Time < seconds) sim.Step();
        return sim.Scenario!;
    }

    [Fact]
    public void ShippedManifestValidatesAndEveryMissionStarts()
    {
        // The manifest is validated against the mission files actually present on disk. Every
        // listed mission must then load and start at stage 0.
        Campaign.Validate(id => File.Exists(Path.Combine(TestData.Client, "campaigns", id + ".json")));
        foreach (var id in Campaign.MissionIds)
            Assert.Equal(0, ScenarioRuntime.Create(TestData.Game(), Mission(id)).Scenario!.StageIndex);
    }

    [Fact]
    public void FirstContactIsWonByThePlayersBuilds()
    {
        var mission = Play("first-contact", 120,
            new PlaceCommand(0, "nodejack", 16, 5, Facing.North),
            new PlaceCommand(0, "picket_turret", 20, 11, Facing.East));
        Assert.True(mission.Complete);
        Assert.Equal("turret", mission.Stage.Id);
        Assert.All(mission.Stage.Objectives.Where(o => !o.Optional), o => Assert.True(mission.IsSatisfied(o)));
        var met = mission.Stage.Objectives.Where(o => !o.Optional).ToList();
        // An AllOf of the met required objectives holds. Adding an Eliminated condition, which
        // this run never satisfies, makes the whole AllOf fail.
        Assert.True(mission.IsSatisfied(new ScenarioCondition { Kind = ScenarioConditionKind.AllOf, Conditions = met }));
        Assert.False(mission.IsSatisfied(new ScenarioCondition { Kind = ScenarioConditionKind.AllOf,
            Conditions = [.. met, new ScenarioCondition { Kind = ScenarioConditionKind.Eliminated }] }));
    }

    [Fact]
    public void HardpointIsLostWhenItsDeadlinePasses()
    {
        // The run lasts 700 s with no player commands, long enough for the mission's deadline to
        // pass.
        var mission = Play("hardpoint", 700);
        Assert.True(mission.Failed);
        Assert.Equal("Meridian's window closed.", mission.Outcome);
    }

    [Fact]
    public void MissionsOpenOnlyOnceTheirRequirementsAreDone()
    {
        // Hardpoint needs both first-contact and beyond-the-front, and beyond-the-front needs
        // first-contact. Completing beyond-the-front then reports hardpoint as the only mission it
        // opens.
        Assert.True(Campaign.IsOpen("first-contact", new HashSet<string>()));
        Assert.False(Campaign.IsOpen("beyond-the-front", new HashSet<string>()));
        Assert.False(Campaign.IsOpen("hardpoint", new HashSet<string> { "first-contact" }));
        Assert.Equal(new[] { "hardpoint" }, Campaign.OpenedBy("beyond-the-front", new HashSet<string> { "first-contact" }));
        Assert.True(Campaign.IsOpen("hardpoint", new HashSet<string> { "first-contact", "beyond-the-front" }));
    }

    [Fact]
    public void CommsHoldOnBlockingLinesThenPlayTheDebriefAndIntermissionOnce()
    {
        var sim = ScenarioRuntime.Create(TestData.Game(), Mission("hardpoint"));
        var comms = new ScenarioCommsPlayer(sim.Scenario!.Definition.Presentation,
            new HashSet<string> { "first-contact", "beyond-the-front" }, "Kestrel", Campaign, "hardpoint");
        var finished = new List<string>();
        comms.IntermissionCompleted += finished.Add;
        comms.Begin(sim.Scenario, 0);
        Assert.Equal("Meridian Freight Exchange has requested our services again.", comms.Line!.Text);
        // Sixty seconds of time do not move past a blocking line. Only Advance does.
        comms.Update(60);
        Assert.True(comms.IsBlocking);
        Assert.Equal(0, comms.LineIndex);
        var briefing = comms.TransmissionSerial;
        while (comms.TransmissionSerial == briefing) comms.Advance();
        Assert.True(comms.IsBlocking);
        Assert.Equal("Terminal's still intact. That's good.", comms.Line!.Text);
        while (comms.IsBlocking) comms.Advance();

        // The pending intermission plays after the debrief and raises IntermissionCompleted
        // exactly once. The assertions then expect three history lines headed Intermission, one
        // line naming the player, and two set flags.
        comms.SetPendingIntermissions(["first-contract"]);
        comms.BeginDebrief(600);
        Assert.Equal("Guns silent, terminal intact. Meridian is paying in full.", comms.Line!.Text);
        while (comms.DebriefPending) comms.Advance();
        Assert.Equal(new[] { "first-contract" }, finished);
        Assert.Equal(3, comms.History.Count(h => h.Heading == "Intermission"));
        Assert.Contains(comms.History, h => h.Text.Contains("Kestrel"));
        Assert.Equal(new[] { "meridian-regular", "met-ilan" }, comms.Flags.Order());
    }
}
