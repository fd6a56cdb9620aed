namespace Seldera.Sim.Net;

/// <summary>
/// A line of chat, as players see it.
/// </summary>
public sealed record ChatLine(int Player, bool TeamOnly, double Time, string Text)
{
    /// <summary>The longest text <see cref="Clean"/> keeps.</summary>
    public const int MaxLength = 200;

    /// <summary>One chat message: sender, channel, send time, body.</summary>
    public byte[] Encode()
    {
        var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Decode does not read this tag; the caller reads it before calling Decode.
        w.Write((byte)Msg.ChatLine);
        w.Write(Player);
        w.Write(TeamOnly);
        w.Write(Time);
        // This writes a 7-bit encoded length prefix followed by the UTF-8 bytes.
        w.Write(Text);
        return stream.ToArray();
    }

    /// <summary>Reads everything after the tag <see cref="Encode"/> wrote.</summary>
    public static ChatLine Decode(BinaryReader r) => new(r.ReadInt32(), r.ReadBoolean(), r.ReadDouble(), r.ReadString());

    /// <summary>Replaces control characters with spaces, trims, and caps the length.</summary>
    public static string Clean(string text)
    {
        var characters = new System.Text.StringBuilder(text.Length);
        // Newlines and tabs are control characters too, so a message always ends up on one line.
        foreach (var c in text) characters.Append(char.IsControl(c) ? ' ' : c);
        var cleaned = characters.ToString().Trim();
        if (cleaned.Length <= MaxLength) return cleaned;
        // Never split a surrogate pair: end before the high half if cut.
        var end = char.IsHighSurrogate(cleaned[MaxLength - 1]) ? MaxLength - 1 : MaxLength;
        return cleaned[..end].TrimEnd();
    }

    /// <summary>Whether a line from <paramref name="senderTeam"/> is shown to
    /// <paramref name="listenerTeam"/>. Team chat is shared: a player reads the
    /// lines of everyone on their own team, their sender's session included.</summary>
    public static bool Hears(int senderTeam, int listenerTeam, bool teamOnly) => !teamOnly || senderTeam == listenerTeam;
}
