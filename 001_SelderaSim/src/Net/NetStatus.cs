namespace Seldera.Sim.Net;

using System.IO;

/// <summary>
/// The referee's picture of the match — pause debts and watchers — sent to everyone so
/// counters, buttons, and banners agree without each peer keeping its own copy.
/// </summary>
public sealed class NetStatus
{
    public bool Paused { get; set; }
    /// <summary>
    /// Starts at -1, outside any player index.
    /// </summary>
    public int PausedBy { get; set; } = -1;
    public int[] PausesLeft { get; set; } = Array.Empty<int>();
    public double ResumeIn { get; set; }
    public List<(int Player, double Seconds)> Waiting { get; } = new();

    // One entry per player, alongside PausesLeft.
    public bool[] Dropped { get; set; } = Array.Empty<bool>();
    /// <summary>
    /// Encode indexes Dropped and PingMs by each PausesLeft index, so all three arrays must be at
    /// least that long.
    /// </summary>
    public int[] PingMs { get; set; } = Array.Empty<int>();

    public byte[] Encode()
    {
        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        // The tag is not read by Decode, so the caller consumes it first.
        o.Write((byte)Msg.Status);
        o.Write(Paused); o.Write(PausedBy); o.Write(ResumeIn);
        // Counts are single bytes, which caps both lists at 255 entries.
        o.Write((byte)PausesLeft.Length);
        for (int i = 0; i < PausesLeft.Length; i++)
        {
            o.Write(PausesLeft[i]); o.Write(Dropped[i]); o.Write(PingMs[i]);
        }
        o.Write((byte)Waiting.Count);
        foreach (var (p, s) in Waiting) { o.Write(p); o.Write(s); }
        return ms.ToArray();
    }

    public static NetStatus Decode(BinaryReader r)
    {
        var s = new NetStatus { Paused = r.ReadBoolean(), PausedBy = r.ReadInt32(), ResumeIn = r.ReadDouble() };
        int n = r.ReadByte();
        s.PausesLeft = new int[n]; s.Dropped = new bool[n]; s.PingMs = new int[n];
        for (int i = 0; i < n; i++)
        {
            s.PausesLeft[i] = r.ReadInt32(); s.Dropped[i] = r.ReadBoolean(); s.PingMs[i] = r.ReadInt32();
        }
        int w = r.ReadByte();
        for (int i = 0; i < w; i++) s.Waiting.Add((r.ReadInt32(), r.ReadDouble()));
        return s;
    }
}
