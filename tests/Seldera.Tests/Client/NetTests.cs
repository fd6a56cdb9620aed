using Godot;
using Seldera.Client;
using static Seldera.Tests.Client.PlayTests;

namespace Seldera.Tests.Client;

/// <summary>
/// Host and joiners as separate Mains in one process, over loopback. The stand-in's input queue
/// is process-wide, so a key goes to the run stepped next. Packets and connects finish in real time,
/// so each round of frames waits a little.
/// </summary>
[Collection("Client")]
public class NetTests
{
    static void Step(Func<bool> done, params ClientRun[] runs)
    {
        for (int i = 0; i < 900 && !done(); i++)
        {
            foreach (var run in runs) run.Frames(1);
            Thread.Sleep(5);
        }
        Assert.True(done(), string.Join("\n---\n", runs.Select(r => r.Printed)));
    }

    [Fact]
    public void JoinerPlaysTheHostsMatchItsOrdersChatAndPauseReachTheHost()
    {
        using var host = ClientRun.Start("--host=7791", "--name=Hana", "--seed-text=42", "--speed=2");
        host.Frames(1);  // Main reads its flags before the next run replaces them
        using var client = ClientRun.Start("--join=127.0.0.1:7791", "--name=Kit", "--bot");
        client.Frames(1);
        var net = client.Find<NetClient>("NetClient");
        Step(() => net.Lobby?.Seats[1].Name == "Kit", host, client);
        Assert.Equal(("42", 2f, "Hana"), (net.Lobby.Seed, net.Lobby.Speed, net.Lobby.Seats[0].Name));

        Press(host, host.Tree.Root, "Start match");
        Step(() => client.Session is { HasMatch: true }, host, client);
        Assert.Contains("Match started: seed 42, OneVsOne, 2 players, speed 2×", host.Printed);

        // The joiner's bot places a picket, says hello and pauses once play begins.
        bool Picket(GameSession s) => s.World.Structures.Any(x => x.Owner == 1 && x.Def.Id == "picket_turret");
        Step(() => Picket(host.Session) && Picket(client.Session), host, client);
        Step(() => host.Session.Chat.Any(c => c.Player == 1 && c.Text == "hello from Kit"), host, client);
        Step(() => host.Session.Net!.Status.PausedBy == 1 && client.Session.IsPaused, host, client);

        // The host can't lift Kit's pause before the resume delay.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.P, Pressed = true });
        host.Frames(1);
        Assert.True(Shows(host.Tree.Root, "Can resume in 3s"), host.Printed);
        Assert.Equal(1, host.Session.Net!.Status.PausedBy);
    }

    [Fact]
    public void AJoinerSeesWhyItsConnectionClosed()
    {
        using var nobody = ClientRun.Start("--join=127.0.0.1:7793");
        nobody.Until(() => Shows(nobody.Tree.Root, "Couldn't reach 127.0.0.1:7793"), 300, sleepMs: 20);

        using var host = ClientRun.Start("--host=7792", "--name=Hana");
        host.Frames(1);
        using var kit = ClientRun.Start("--join=127.0.0.1:7792", "--name=Kit");
        Step(() => kit.Find<NetClient>("NetClient") is { Lobby: not null }, host, kit);
        using var late = ClientRun.Start("--join=localhost:7792", "--name=Late");
        Step(() => Shows(late.Tree.Root, "The lobby is full"), host, kit, late);

        host.Dispose();
        Step(() => Shows(kit.Tree.Root, "The host closed the game"), kit);
    }

    [Fact]
    public void ALeadingJoinerSetsTheOptionsAndTheNextLeaderCanDropTheOneWhoLeft()
    {
        using var server = ClientRun.Start("--server=7794", "--autostart");
        server.Frames(1);
        using var ana = ClientRun.Start("--join=127.0.0.1:7794", "--name=Ana", "--speed=2");
        ana.Frames(1);
        var anaNet = ana.Find<NetClient>("NetClient");
        Step(() => anaNet.Lobby is { Speed: 2f }, server, ana);

        using var bo = ClientRun.Start("--join=127.0.0.1:7794", "--name=Bo");
        Step(() => bo.Session is { HasMatch: true }, server, ana, bo);
        Assert.Contains("Match started: seed", server.Printed);
        Assert.Contains("OneVsOne, 2 players, speed 2×", server.Printed);

        // The leader leaves mid-match: Bo is told it leads now, and may drop Ana.
        ana.Dispose();
        Step(() => bo.Find<NetClient>("NetClient").IsLeader && All<Button>(bo.Tree.Root).Any(b => b.Text == "Drop now" && b.IsVisibleInTree()), server, bo);
    }
}
