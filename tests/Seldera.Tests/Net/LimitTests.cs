/*
 * Checks the network limits and packet codecs. RateLimit and MarkerLimiter counts are checked at
 * several times, chat and marker packets must round-trip, and every command kind goes through
 * CommandCodec while malformed frames are refused. Packets are read as the client does: byte 0 is
 * the message type and the reader starts after it.
 */
using Seldera.Sim;
using Seldera.Sim.Net;

namespace Seldera.Tests.Net;

public class LimitTests
{
    /// <summary>
    /// Calls allow tries times at the one time at and counts the true results. All calls share one
    /// limiter, so this is what a single burst gets.
    /// </summary>
    static int Allowed(Func<double, bool> allow, int tries, double at) => Enumerable.Range(0, tries).Count(_ => allow(at));

    /// <summary>NetHost's buckets: 30 command packets a second and 5 chat lines per 10 s for each peer; markers
    /// 3 per 10 s, 1 once eliminated.</summary>
    [Fact]
    public void ChatMarkersAndCommandsAreLimitedAtTheirStatedRates()
    {
        var commands = new RateLimit(30, 1.0);
        // A burst of 40 at 0 s gets 30; at 0.99 s none are allowed, and at 1.0 s a full 30 are
        // allowed again.
        Assert.Equal(30, Allowed(commands.Allow, 40, 0));
        Assert.Equal(0, Allowed(commands.Allow, 1, 0.99));
        Assert.Equal(30, Allowed(commands.Allow, 40, 1.0));

        var chat = new RateLimit(5, 10);
        // Chat follows the same pattern: 5 of 8 at 0 s, none at 9.9 s, 5 again at 10 s.
        Assert.Equal(5, Allowed(chat.Allow, 8, 0));
        Assert.Equal(0, Allowed(chat.Allow, 1, 9.9));
        Assert.Equal(5, Allowed(chat.Allow, 8, 10));

        var markers = new MarkerLimiter();
        Assert.Equal(3, Allowed(t => markers.Allow(0, t, false), 5, 0));
        // Player 1, passed as eliminated, gets 1 marker; its count is kept apart from player 0's.
        Assert.Equal(1, Allowed(t => markers.Allow(1, t, true), 5, 0));
        Assert.Equal(0, Allowed(t => markers.Allow(0, t, false), 1, 9.9));
        Assert.Equal(3, Allowed(t => markers.Allow(0, t, false), 5, 10));
    }

    [Fact]
    public void ChatAndMarkerPacketsReadBackAsSent()
    {
        // Clean removes the leading spaces and turns the newline into a space. The 300 '!' push
        // the text past MaxLength, so it is cut to exactly that length.
        var line = new ChatLine(1, true, 61.5, ChatLine.Clean("  gg\nwp " + new string('!', 300)));
        Assert.Equal(ChatLine.MaxLength, line.Text.Length);
        Assert.StartsWith("gg wp", line.Text);
        var packet = line.Encode();
        Assert.Equal((byte)Msg.ChatLine, packet[0]);
        Assert.Equal(line, ChatLine.Decode(new BinaryReader(new MemoryStream(packet, 1, packet.Length - 1))));
        // Team-only chat does not pass between players 0 and 1, while open chat does.
        Assert.False(ChatLine.Hears(0, 1, teamOnly: true));
        Assert.True(ChatLine.Hears(0, 1, teamOnly: false));

        var marker = new Marker(3, 119, 75);
        packet = marker.Encode();
        Assert.Equal((byte)Msg.MarkerShown, packet[0]);
        Assert.Equal(marker, Marker.Decode(new BinaryReader(new MemoryStream(packet, 1, packet.Length - 1))));
    }

    [Fact]
    public void EveryCommandCrossesTheWireAndMalformedFramesAreRefused()
    {
        Command[] sent =
        [
            new PlaceCommand(1, "picket_turret", 40, 12, Facing.East),
            new SetCommonSlotCommand(1, 2, "crossrail"),
            new ChooseElementCommand(1, Element.Fire),
            new UnlockThirdSlotCommand(1, Element.Fire),
            new SetElementSlotCommand(1, Element.Fire, 2, "ashdrop_rack"),
        ];
        foreach (var c in sent) Assert.Equal(c, CommandCodec.Decode(CommandCodec.Encode(c), 1));
        // The host stamps the sender's player, whatever the client claims.
        Assert.Equal(0, CommandCodec.Decode(CommandCodec.Encode(sent[0]), 0).PlayerId);

        // A full command followed by one extra byte is refused as invalid data, as are the two
        // short frames. A frame that ends early instead raises EndOfStreamException.
        Assert.Throws<InvalidDataException>(() => CommandCodec.Decode([.. CommandCodec.Encode(sent[2]), 0], 1));
        Assert.Throws<InvalidDataException>(() => CommandCodec.Decode([3, 99], 1));
        Assert.Throws<InvalidDataException>(() => CommandCodec.Decode([9], 1));
        Assert.Throws<EndOfStreamException>(() => CommandCodec.Decode([1, 5, (byte)'a'], 1));
    }
}
