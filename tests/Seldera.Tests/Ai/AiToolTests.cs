/*
 * Tests three tools of the computer opponent: the search agent's choice among its scored rollouts,
 * the air-defense model of a flight crossing gun ranges, and the decision probe that plays a plan
 * forward. NewMatch builds a seeded two-seat match with a computer seat on team 0 and an idle seat
 * on team 1, and the utility-agent tests use it as well. Each test starts from its own new
 * simulation, so only the shared game data and AI config carry over between tests.
 */
using Seldera.Sim;
using Seldera.Sim.Ai;

namespace Seldera.Tests.Ai;

public class AiToolTests
{
    static readonly GameData Data = TestData.Game();
    static readonly AiConfig Config = TestData.Ai();

    internal static Simulation NewMatch()
    {
        var setup = new MatchSetup { Seed = 4 };
        setup.Players.Add(new PlayerSetup { Name = "Computer", Team = 0 });
        setup.Players.Add(new PlayerSetup { Name = "Idle", Team = 1, ColorIndex = 1 });
        return new Simulation(Data, setup);
    }

    [Fact]
    public void SearchDecidesThroughItsRollouts()
    {
        var sim = NewMatch();
        var search = (SearchAgent)Agents.Create("search", new AgentOptions { Seed = 3, Config = Config });
        var chosen = new List<Command>();
        // Feeds each decision into the simulation and steps it until the agent has scored options
        // once; the 60-second cap ends the loop if that never happens.
        while (search.LastOptions.Count == 0 && sim.World.Time < 60)
        {
            chosen = search.Decide(sim.World, 0).ToList();
            foreach (var c in chosen) sim.Enqueue(c);
            sim.Step();
        }
        Assert.True(search.LastOptions.Count >= 2);
        // chosen comes from the same Decide call that first filled LastOptions, so it must equal
        // the plan of the best-scoring option.
        Assert.Equal(search.LastOptions.MaxBy(o => o.Score).Plan, chosen);
    }

    [Fact]
    public void AFlightIsShotAtOnlyWhereItsPathMeetsAGunsRange()
    {
        var w = NewMatch().World;
        // Three repeaters on one spot bring a stormray down inside their range.
        for (int i = 0; i < 3; i++) w.AddStructure(Data.Units["gale_repeater"], w.Players[1], 30, 30, Facing.North, 0);
        // The predicate counts only team 1's structures as guns, which here are the three
        // repeaters.
        var air = new AirDefense(w, s => s.Team == 1, arcs: false);
        var (at, range) = (air.Guns[0].Center, air.Guns[0].Range);
        var stormrays = Data.Units["stormray_dock"].Weapon!;
        // The path runs from range + 2 on one side of the guns' centre to range + 2 on the other,
        // so it crosses the whole circle; a finite Death and a Share below 1 are what the test
        // takes as being shot at.
        var over = air.Fly(stormrays, at + new V2(-range - 2, 0), at + new V2(range + 2, 0));
        Assert.True(over.Death < double.PositiveInfinity && over.Share < 1);
        // Heading away from them: the line meets their circle only behind the start.
        var away = air.Fly(stormrays, at + new V2(range + 2, 0), at + new V2(range + 20, 0));
        Assert.Equal(double.PositiveInfinity, away.Death);
        Assert.Equal(1, away.Share);
    }

    [Fact]
    public void ProbeReportsABuyNowAndASaveForPlan()
    {
        var sim = NewMatch();
        var agent = (UtilityAgent)Agents.Create("utility:balanced:hard", new AgentOptions { Seed = 3, Config = Config });
        var driver = new AgentDriver(agent, 0);
        while (sim.World.Time < 1) { driver.Update(sim); sim.Step(); }
        var world = sim.World;
        var seats = new[] { new SeatSpec { Agent = "utility:balanced:hard" }, new SeatSpec { Agent = "idle", Team = 1 } };

        var now = agent.Explain(world, 0).First(a => a.Act.Kind == ActKind.Place && a.Act.Affordable).Act;
        // The first affordable placement the agent explains becomes a one-command plan, played
        // forward with a horizon of 30.
        var bought = DecisionProbe.Run(world, 0, seats, Config, new ProbePlan("buy now", [now.Command!]), 30);
        Assert.Equal("none", bought.ReservationOutcome);
        Assert.Equal(0, bought.RejectedCommands);
        Assert.True(bought.Placed[now.Candidate!.UnitId!] >= 1);

        // Broke, it must wait for income before the goal is bought.
        var goal = CandidateGenerator.Generate(world, 0, Config).Where(c => c.Kind != CandidateKind.Tech).MinBy(c => c.Cost)!;
        var broke = world.Clone();
        broke.PlayerById(0).Flux = 0;
        // An empty command list with a goal leaves the probe nothing to buy at once, so it must
        // wait up to 100 seconds for the goal to become affordable; a PurchasedAfterSeconds above
        // 0 shows that it waited.
        var saved = DecisionProbe.Run(broke, 0, seats, Config, new ProbePlan("save for", [], goal), 120, maxWaitSeconds: 100);
        Assert.Equal("purchased", saved.ReservationOutcome);
        Assert.True(saved.PurchasedAfterSeconds > 0);
    }
}
