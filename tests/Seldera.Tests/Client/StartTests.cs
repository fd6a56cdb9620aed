/*
 * Starts the client with each command-line match flag, and once from the menu into the Map Lab.
 * Each test checks the match the session builds: its seats, names, teams, whether the clock runs
 * and what the screen shows.
 */
using Godot;
using Seldera.Client;
using static Seldera.Tests.Client.PlayTests;

namespace Seldera.Tests.Client;

[Collection("Client")]
public class StartTests
{
    [Fact]
    public void HotSeatFlagStartsAMatchWhoseClockAdvances()
    {
        using var run = ClientRun.Start("--hotseat", "--seed=7");
        // A tick past 60 shows the clock advances, not only that a match exists.
        run.Until(() => run.Session is { HasMatch: true } && run.Session.World.Tick > 60);
        Assert.Contains("Match started: seed 7", run.Printed);
    }

    [Fact]
    public void CountdownFlagHoldsTheCommandLineMatchUntilGo()
    {
        using var run = ClientRun.Start("--hotseat", "--countdown");
        run.Until(() => run.Session is { HasMatch: true }, 5);
        run.Frames(2);
        // Two frames after the match exists the world has not started, while the countdown text
        // and 10 are shown.
        Assert.False(run.Session.World.Started);
        Assert.True(Shows(run.Tree.Root, "Match starts in") && Shows(run.Tree.Root, "10"));
    }

    [Fact]
    public void VsAiFlagPutsThatComputerInSeatTwoAndItPlays()
    {
        using var run = ClientRun.Start("--vs-ai=utility:balanced:novice:fire", "--seed=3");
        // Waits until the computer in seat two has chosen an element, showing it acts and does not
        // just sit.
        run.Until(() => run.Session is { HasMatch: true } && run.Session.World.Players[1].Tech.Elements.Count > 0, 1200);
        // The name and first element echo balanced, novice and fire from the flag's spec.
        Assert.Equal(["Player 1", "Computer (balanced, novice, Fire)"], run.Session.World.Players.Select(p => p.Name));
        Assert.Equal(Seldera.Sim.Element.Fire, run.Session.World.Players[1].Tech.Elements[0].Element);
        Assert.False(run.Session.Spectating);
    }

    [Fact]
    public void WatchFlagSpectatesTheTwoSpecsAndTabSwitchesThePanel()
    {
        using var run = ClientRun.Start("--watch=utility:balanced:novice,utility:balanced:hard");
        run.Until(() => run.Session is { HasMatch: true }, 5);
        Assert.True(run.Session.Spectating && run.Session.IsComputer(0) && run.Session.IsComputer(1));
        Assert.Equal(["Computer (balanced, novice)", "Computer (balanced, hard)"], run.Session.World.Players.Select(p => p.Name));
        // Tab moves the spectator panel from the first watched computer to the second.
        Tap(Key.Tab);
        run.Frames(2);
        Assert.True(Shows(run.Tree.Root, "Watching Computer (balanced, hard)"));
    }

    [Fact]
    public void MapLabPlaysItsMapWithFourPlayers()
    {
        using var run = ClientRun.Start("--menu");
        run.Until(() => run.Find<MainMenu>("Menu") is { Visible: true }, 5);
        Press(run, run.Tree.Root, "Map Lab");
        var lab = run.Find<MapLab>("MapLab");
        run.Until(() => lab.Visible, 5);
        Choose(run, All<OptionButton>(lab).Single(o => o.Text.StartsWith("1v1")), "4 players");
        Press(run, lab, "Play this map");
        run.Frames(2);
        Assert.False(lab.Visible);
        // Choosing 4 players and playing gives four players on separate teams, each with its own
        // Core.
        Assert.Equal([0, 1, 2, 3], run.Session.World.Players.Select(p => p.Team));
        Assert.Equal("Player 4", run.Session.World.Players[3].Name);
        Assert.Equal(4, run.Session.World.Structures.Count(s => s.Def.Category == Seldera.Sim.UnitCategory.Core));
    }
}
