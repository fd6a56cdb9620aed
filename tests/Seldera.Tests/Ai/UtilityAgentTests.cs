/*
 * Plays whole matches through MatchRunner to check the utility agent: it beats the idle and random
 * baselines, personalities and element choices change what it builds, equal seeds replay
 * identically, a lost gun removes its lane from the choices, bad specs throw, and dials customise
 * a personality. Play builds a two-seat spec with the agent on team 0 and the opponent on team 1.
 * It uses the shared test config unless a config is passed in.
 */
using System.Text.Json;
using Seldera.Sim;
using Seldera.Sim.Ai;

namespace Seldera.Tests.Ai;

public class UtilityAgentTests
{
    static readonly GameData Data = TestData.Game();
    static readonly AiConfig Config = TestData.Ai();

    static MatchResult Play(string agent, string opponent, ulong seed, double minutes, AiConfig? config = null) =>
        MatchRunner.Run(Data, config ?? Config, new MatchSpec
        {
            Seed = seed, MaxMinutes = minutes,
            Seats = { new SeatSpec { Agent = agent, Team = 0 }, new SeatSpec { Agent = opponent, Team = 1 } },
        });

    [Theory]
    [InlineData("idle")]
    [InlineData("random")]
    public void HardDestroysTheBaselinesCoreWithinThirtyMinutes(string opponent)
    {
        // Seed 1 with a 30-minute limit: the match must not time out, team 0 must win, and seat 1
        // must be eliminated.
        var result = Play("utility:balanced:hard", opponent, 1, 30);
        Assert.False(result.TimedOut);
        Assert.Equal(0, result.WinningTeam);
        Assert.True(result.Players[1].Eliminated);
    }

    [Fact]
    public void PersonalitiesOpenDifferentlyOnTheSameSeed()
    {
        // Both runs use seed 3 for three minutes against an idle opponent, so only the personality
        // differs; their counts of placed units must not be equal.
        var balanced = Play("utility:balanced:hard", "idle", 3, 3).Players[0].Placed;
        var builder = Play("utility:builder:hard", "idle", 3, 3).Players[0].Placed;
        Assert.NotEqual(balanced, builder);
    }

    [Fact]
    public void TheSameSeedPlaysTheSameMatch()
    {
        // Serialising the whole result compares every field at once, and two separate runs with
        // seed 5 must give identical JSON.
        string Once() => JsonSerializer.Serialize(Play("utility:balanced:advanced", "random", 5, 6));
        Assert.Equal(Once(), Once());
    }

    [Fact]
    public void TheElementsOfTheSpecAreTheOnesDeveloped()
    {
        // The fourth part of the spec picks the elements; one minute is enough to see Water as the
        // only element developed.
        var result = Play("utility:balanced:hard:Water", "idle", 2, 1);
        Assert.Equal(["Water"], result.Players[0].Elements);
    }

    [Fact]
    public void AGunThatDiesShortOfItsDamageCutsTheGunsOnItsLane()
    {
        var sim = AiToolTests.NewMatch();
        var w = sim.World;
        // Only this one dial is changed, under a new personality named custom1; everything else
        // comes from the shared config.
        var custom = AiDials.Customized(Config, "custom1", new Dictionary<string, double> { ["utility.failedLaneSeconds"] = 600 });
        var agent = (UtilityAgent)Agents.Create("utility:custom1:hard", new AgentOptions { Seed = 3, Config = custom });
        var driver = new AgentDriver(agent, 0);
        // Picks the first armed structure of its own that is not a tower; the loop waits up to 900
        // seconds of game time for the agent to build one.
        Structure? Gun() => w.Structures.FirstOrDefault(s => s.Owner == 0 && s.Def.Weapon != null && !s.Def.IsTower);
        while (Gun() == null && w.Time < 900) { driver.Update(sim); sim.Step(); }
        var gun = Gun()!;
        // Runs the agent for five more seconds of game time while the gun is still standing.
        for (double seen = w.Time + 5; w.Time < seen; sim.Step()) driver.Update(sim);

        // Killed before it fires: the spots near it on the same target now count nothing.
        Combat.DestroyStructure(w, gun, scavenge: true);
        // The agent chooses once after the loss, and only then are the generator's candidates
        // compared with the acts Explain offers.
        agent.Choose(w, 0);
        bool OnItsLane(Candidate c) => c.Kind == CandidateKind.Attack && V2.Distance(c.Center, gun.Center) <= Data.Tiles(gun.Def.Weapon!.Range);
        // Attack candidates within the dead gun's weapon range, converted to tiles, are still
        // generated, yet none of them appears among the agent's explained acts.
        Assert.Contains(CandidateGenerator.Generate(w, 0, custom), OnItsLane);
        Assert.DoesNotContain(agent.Explain(w, 0), a => a.Act.Candidate is { } c && OnItsLane(c));
    }

    [Theory]
    [InlineData("wizard", "Unknown agent 'wizard'")]
    [InlineData("utility:balanced:hard:Fire+Plasma", "Unknown element 'plasma'")]
    [InlineData("utility:grumpy", "Unknown personality 'grumpy'")]
    public void AnUnknownSpecThrowsNamingIt(string spec, string message)
    {
        // Each spec fails at a different part: the agent name, an element in the fourth part, or
        // the personality in the second. The message must name the bad part, and the element is
        // named in lower case.
        var e = Assert.Throws<ArgumentException>(() => Agents.Create(spec, new AgentOptions { Config = Config }));
        Assert.Contains(message, e.Message);
    }

    [Fact]
    public void DialsShapeACustomPersonality()
    {
        var economy = AiDials.Find("personality.economy");
        var custom = AiDials.Customized(Config, "custom1", new Dictionary<string, double> { ["personality.economy"] = 0 });
        var personality = custom.Utility.Personalities["custom1"];
        // The custom personality reads the dial as 0, while the balanced personality in the
        // unchanged config reads 1.
        Assert.Equal(0, AiDials.Get(custom, personality, economy));
        Assert.Equal(1, AiDials.Get(Config, Config.Utility.Personalities["balanced"], economy));

        // No weight on the economy: it never builds a Nodejack, where the balanced one does.
        Assert.DoesNotContain("nodejack", Play("utility:custom1:hard", "idle", 1, 4, custom).Players[0].Placed.Keys);
        // Both runs pass the custom config, so the difference comes only from which personality's
        // economy dial is read.
        Assert.Contains("nodejack", Play("utility:balanced:hard", "idle", 1, 4, custom).Players[0].Placed.Keys);

        AiDials.Set(custom, personality, economy, 1.5);
        Assert.Equal(1.5, AiDials.Get(custom, personality, economy));

        // A whole-number setting takes the dial rounded.
        var spots = AiDials.Find("candidates.lineSpots");
        // Setting 2.6 on this whole-number dial reads back as 3.
        AiDials.Set(custom, personality, spots, 2.6);
        Assert.Equal(3, AiDials.Get(custom, personality, spots));
    }
}
