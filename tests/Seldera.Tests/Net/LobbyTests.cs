using Seldera.Sim.Net;

namespace Seldera.Tests.Net;

public class LobbyTests
{
    /// <summary>Reads a Lobby packet as NetClient does: byte 0 is the message type, Decode reads the rest.</summary>
    static LobbyState Received(LobbyState lobby)
    {
        var packet = lobby.Encode();
        Assert.Equal((byte)Msg.Lobby, packet[0]);
        using var r = new BinaryReader(new MemoryStream(packet, 1, packet.Length - 1));
        return LobbyState.Decode(r);
    }

    [Fact]
    public void LobbyRoundTripsThroughItsCodecAndBuildsTheSameSetup()
    {
        var lobby = new LobbyState { LeaderPeer = 1 };
        lobby.SeatAnywhere(1, "Host");
        lobby.SeatAnywhere(7, "Guest");
        Assert.Empty(lobby.SetMode(LobbyMode.TwoVsTwo));
        Assert.True(lobby.SetAi(3, "utility:balanced:hard", "Computer"));
        lobby.Seed = "42";
        lobby.Speed = LobbyState.NearestSpeed(1.4f);

        var copy = Received(lobby);
        Assert.Equal(lobby.Encode(), copy.Encode());
        Assert.Equal(1f, copy.Speed);
        var (setup, peerOf, bots) = copy.BuildSetup(42);
        Assert.Equal([0, 1, 1], setup.Players.Select(p => p.Team));
        Assert.Equal([0, 1, 3], setup.Players.Select(p => p.Slot));
        Assert.Equal(new Dictionary<int, int> { [1] = 0, [7] = 1 }, peerOf);
        Assert.Equal("utility:balanced:hard", bots[2]);

        // Back to 1v1: the third human is handed back to be told there is no seat, the bot is dropped.
        lobby.SeatAnywhere(9, "Third");
        Assert.Equal([9], lobby.SetMode(LobbyMode.OneVsOne));
        Assert.Equal(["Host", "Guest"], Received(lobby).Seats.Select(s => s.Name));
    }

    [Fact]
    public void LobbyRefusesToStartUntilItsSeatsMakeAMatch()
    {
        var lobby = new LobbyState();
        lobby.SeatAnywhere(1, "Host");
        Assert.Equal("Waiting for players", Received(lobby).StartProblem());
        Assert.False(lobby.SetAi(0, "idle", "Computer"));  // a peer's seat takes no bot
        lobby.SeatAnywhere(2, "Guest");
        Assert.Null(Received(lobby).StartProblem());
        Assert.Equal(-1, lobby.SeatAnywhere(3, "Late"));

        lobby.SetMode(LobbyMode.TwoVsTwo);
        lobby.Seat(2, "Guest", 2);                         // both on the West team
        Assert.Equal("Both teams need a player", Received(lobby).StartProblem());
        lobby.Leave(1); lobby.Leave(2);
        lobby.SetAi(0, "idle", "A"); lobby.SetAi(1, "idle", "B");
        Assert.Equal("Needs at least one human player", Received(lobby).StartProblem());
    }
}
