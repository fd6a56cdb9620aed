namespace Seldera.Sim.Net;

using System.IO;

/// <summary>
/// Everything every participant and every watcher must load before the first tick: the rule
/// tables as JSON, the players, the map and the speed. Clients load this rather than reading
/// files of their own.
///
/// The map ships as its grid rather than as a recipe, so every peer builds the same map.
/// The setup keeps its seed so the run can still be named.
/// </summary>
public sealed record MatchStart(string BalanceJson, string UnitsJson, MatchSetup Setup, MapLayout Layout, float Speed = 1f)
{
    /// <summary>Largest map side accepted when decoding.</summary>
    public const int MaxMapSide = 1024;

    /// <summary>
    /// Field order is the format. Decode reads back in the same sequence, with no tags or lengths
    /// in between to resync on.
    /// </summary>
    public byte[] Encode()
    {
        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        o.Write(BalanceJson); o.Write(UnitsJson);
        o.Write(Setup.Seed);
        // The player count, team and colour each take one byte, and slot takes a signed byte.
        // Values outside those ranges do not survive the round trip.
        o.Write((byte)Setup.Players.Count);
        foreach (var p in Setup.Players) { o.Write(p.Name); o.Write((byte)p.Team); o.Write((byte)p.ColorIndex); o.Write((sbyte)p.Slot); }

        var g = Layout.Grid;
        o.Write((short)g.Width); o.Write((short)g.Height);
        // Land packs eight cells per byte, lowest bit first. For example, a 100x100 map has 10000
        // cells and packs into 1250 bytes.
        var bits = new byte[(g.Land.Length + 7) / 8];
        for (int i = 0; i < g.Land.Length; i++)
            if (g.Land[i]) bits[i >> 3] |= (byte)(1 << (i & 7));
        // A byte array is written raw with no length prefix. Decode works out the length from
        // width*height.
        o.Write(bits);
        o.Write(Layout.Seed);
        o.Write((byte)Layout.Symmetry);
        o.Write((byte)Layout.CoreSpots.Count);
        foreach (var (x, y) in Layout.CoreSpots) { o.Write((short)x); o.Write((short)y); }
        o.Write((short)Layout.Nodes.Count);
        foreach (var (x, y) in Layout.Nodes) { o.Write((short)x); o.Write((short)y); }
        o.Write(Speed);
        return ms.ToArray();
    }

    public static MatchStart Decode(byte[] bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        string balance = r.ReadString(), units = r.ReadString();
        var setup = new MatchSetup { Seed = r.ReadUInt64() };
        int np = r.ReadByte();
        for (int k = 0; k < np; k++) setup.Players.Add(new PlayerSetup
        {
            Name = r.ReadString(), Team = r.ReadByte(), ColorIndex = r.ReadByte(), Slot = r.ReadSByte(),
        });

        // Sizes enter the message from the wire: the grid allocated is width*height bytes, so
        // a crafted header would size memory before a single bit of the body is read.
        int w = r.ReadInt16(), h = r.ReadInt16();
        // At the 1024 limit the body is at most 1,048,576 cells, or 131,072 bytes of bits.
        if (w < 1 || h < 1 || w > MaxMapSide || h > MaxMapSide)
            throw new InvalidDataException($"Map size {w}x{h} is out of range.");
        var grid = new MapGrid(w, h);
        var bits = r.ReadBytes((w * h + 7) / 8);
        // ReadBytes returns a shorter array at end of stream instead of throwing, so a short body
        // is caught here.
        if (bits.Length != (w * h + 7) / 8) throw new EndOfStreamException("Map data is cut short.");
        for (int k = 0; k < grid.Land.Length; k++) grid.Land[k] = (bits[k >> 3] & (1 << (k & 7))) != 0;
        // Island labels are not shipped. They are rebuilt from the land bits, so this must come
        // after the land is filled.
        grid.LabelIslands(1);
        ulong seed = r.ReadUInt64();
        int sym  = r.ReadByte();
        int nc = r.ReadByte();
        var cores = new List<(int, int)>();
        for (int k = 0; k < nc; k++) cores.Add((r.ReadInt16(), r.ReadInt16()));
        int nn = r.ReadInt16();
        var nodes = new List<(int, int)>();
        for (int k = 0; k < nn; k++) nodes.Add((r.ReadInt16(), r.ReadInt16()));
        return new MatchStart(balance, units, setup, new MapLayout { Grid = grid, CoreSpots = cores, Nodes = nodes, Seed = seed, Symmetry = sym }, r.ReadSingle());
    }
}
