namespace Seldera.Tests.Client;

[Collection("Client")]
public class StartTests
{
    [Fact]
    public void HotSeatFlagStartsAMatchWhoseClockAdvances()
    {
        using var run = ClientRun.Start("--hotseat", "--seed=7");
        run.Until(() => run.Session is { HasMatch: true } && run.Session.World.Tick > 60);
        Assert.Contains("Match started: seed 7", run.Printed);
    }
}
