namespace Seldera.Sim.Net;

using System.IO;

/// <summary>
/// A short-lived pointer a player places to call an area out. It carries the player and a
/// map point.
/// </summary>
public sealed record Marker(int Player, int X, int Y)
{
    public byte[] Encode()
    {
        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        // The tag is not read by Decode. The player fits in a byte and the coordinates fit in
        // shorts.
        o.Write((byte)Msg.MarkerShown);
        o.Write((byte)Player);
        o.Write((short)X); o.Write((short)Y);
        return ms.ToArray();
    }

    public static Marker Decode(BinaryReader r) => new(r.ReadByte(), r.ReadInt16(), r.ReadInt16());
}

/// <summary>
/// Caps how fast a player may leave markers.
///
/// Burst over a sliding window. A live player gets three markers per window; an eliminated
/// player gets one. Excess is dropped rather than queued.
/// </summary>
public sealed class MarkerLimiter
{
    /// <summary>
    /// These are static and mutable, so one change applies to every limiter.
    /// </summary>
    public static int Burst = 3;
    public static int EliminatedBurst = 1;
    public static double WindowSeconds = 10;

    private readonly Dictionary<int, Queue<double>> _sent = new();

    public bool Allow(int player, double now, bool eliminated)
    {
        if (!_sent.TryGetValue(player, out var times)) _sent[player] = times = new Queue<double>();
        while (times.Count > 0 && now - times.Peek() >= WindowSeconds) times.Dequeue();
        // Refused attempts are not recorded, so repeated tries do not extend the wait.
        if (times.Count >= (eliminated ? EliminatedBurst : Burst)) return false;
        times.Enqueue(now);
        return true;
    }
}
