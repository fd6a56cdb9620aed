/*
 * Checks the pause rules that MatchControl enforces for a two-player match, and checks that its
 * broadcast status survives an encode and decode round trip. The limits come from the shipped
 * balance file.
 */
using Seldera.Sim.Net;

namespace Seldera.Tests.Net;

public class MatchControlTests
{
    /// <summary>balance.json: 3 pauses a player, 3 s before a resume, 60 s to wait for a dropped player.</summary>
    [Fact]
    public void PausesAreGrantedAndRefusedByTheBalanceRules()
    {
        var control = new MatchControl(2, TestData.Game().Balance.Multiplayer);
        Assert.Null(control.Request(0, true));
        Assert.Equal("Already paused", control.Request(1, true));
        Assert.Equal("Can resume in 3s", control.Request(1, false));
        // Update(1) is expected to return false here, and Update(2) to return true. That is the
        // point where the elapsed time reaches 1 + 2 = 3 s and the resume request is accepted.
        Assert.False(control.Update(1));
        Assert.Equal("Can resume in 2s", control.Request(0, false));
        Assert.True(control.Update(2));
        Assert.Null(control.Request(1, false));
        Assert.False(control.Status.Paused);

        // Player 0 already used one pause at the start, so two more use up all 3 and the next
        // request is refused. Player 1 still has all 3.
        for (int i = 0; i < 2; i++) { Assert.Null(control.Request(0, true)); control.Update(3); Assert.Null(control.Request(0, false)); }
        Assert.Equal("No pauses left", control.Request(0, true));
        Assert.Equal(3, control.Status.PausesLeft[1]);

        // A drop pauses the match and blocks resume requests. The Update calls expect 59 s to be
        // too soon and 59 + 1 = 60 s to end the wait, after which the dropped player's requests
        // are refused.
        control.Disconnected(1);
        Assert.True(control.Status.Paused);
        Assert.Equal("Waiting for a disconnected player", control.Request(0, false));
        Assert.False(control.Update(59));
        Assert.True(control.Update(1));
        Assert.False(control.Status.Paused);
        Assert.Equal("Not in this match", control.Request(1, true));

        // The host broadcasts the status; a client reads it after the type byte.
        var packet = control.Status.Encode();
        Assert.Equal((byte)Msg.Status, packet[0]);
        // The decoder reads from after the type byte. Re-encoding the result must give back every
        // byte of the original packet.
        var seen = NetStatus.Decode(new BinaryReader(new MemoryStream(packet, 1, packet.Length - 1)));
        Assert.Equal(packet, seen.Encode());
        Assert.Equal([false, true], seen.Dropped);
    }
}
