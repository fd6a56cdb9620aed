namespace Seldera.Sim.Net;

using System.IO;

public sealed class LobbySeat
{
    public int PeerId { get; set; }            // 0 = nobody yet
    public string Name { get; set; } = "";
    public string Ai { get; set; } = "";       // a bot spec; a bot seat has no peer
    public bool IsAi => Ai.Length > 0;
    /// <summary>
    /// A seat is empty only when it has neither a peer nor a bot.
    /// </summary>
    public bool Empty => PeerId == 0 && !IsAi;

    public void Clear() { PeerId = 0; Name = ""; Ai = ""; }
}

/// <summary>
/// Who is playing and what the match is like — everything that has to agree before the host
/// fixes it, so it travels one way on every change.
/// </summary>
public sealed class LobbyState
{
    /// <summary>
    /// NearestSpeed snaps to this list. For example, 1.4 becomes 1 and 0 becomes 0.5.
    /// </summary>
    public static readonly float[] Speeds = { 0.5f, 1f, 2f };

    public LobbyMode Mode { get; set; }
    public List<LobbySeat> Seats { get; } = new();
    public string Seed { get; set; } = "";
    public float Speed { get; set; } = 1f;
    public int LeaderPeer { get; set; }

    public LobbyState() { Resize(); }

    /// <summary>The nearest available speed. A lobby decoded from a tampered message can carry
    /// anything, and a zero speed would freeze the match while not looking frozen.</summary>
    public static float NearestSpeed(float speed)
    {
        // A NaN input would make every distance NaN, so non-finite speeds fall back to 1.
        if (!float.IsFinite(speed)) return 1f;
        return Speeds.MinBy(s => Math.Abs(s - speed));
    }

    public static int SeatCount(LobbyMode mode) => mode == LobbyMode.OneVsOne ? 2 : 4;
    public static int MapPlayers(LobbyMode mode) => SeatCount(mode);

    /// <summary>Teams by position, so every mode is the same rule.</summary>
    public static int TeamOf(LobbyMode mode, int seat) => mode == LobbyMode.TwoVsTwo ? seat & 1 : seat;

    /// <summary>
    /// In TwoVsTwo, seats 0 and 2 are the West team and seats 1 and 3 are the East team. Every
    /// other mode gives each seat its own team.
    /// </summary>
    public static string TeamName(LobbyMode mode, int seat) =>
        mode == LobbyMode.TwoVsTwo ? TeamOf(mode, seat) == 0 ? "West team" : "East team" : "Free for all";

    /// <summary>Changing the mode repositions everyone, so it empties the seats and
    /// returns the people who no longer fit for the host to seat again.</summary>
    public List<int> SetMode(LobbyMode mode)
    {
        // Occupants are captured before Resize and Clear wipe them. They refill from seat 0 in
        // their old order. Overflow humans are returned, and overflow bots (peer 0) are dropped.
        var sitting = Seats.Where(s => !s.Empty).Select(s => (s.PeerId, s.Name, s.Ai)).ToList();
        Mode = mode;
        Resize();
        foreach (var s in Seats) s.Clear();
        var displaced = new List<int>();
        for (int i = 0; i < sitting.Count; i++)
        {
            if (i < Seats.Count) (Seats[i].PeerId, Seats[i].Name, Seats[i].Ai) = sitting[i];
            else if (sitting[i].PeerId != 0) displaced.Add(sitting[i].PeerId);
        }
        return displaced;
    }

    public bool SetAi(int seat, string spec, string name)
    {
        if (seat < 0 || seat >= Seats.Count) return false;
        var s = Seats[seat];
        // A bot can only take a seat without a peer. An empty spec clears the bot and its name.
        if (s.PeerId != 0) return false;
        s.Ai = spec;
        s.Name = spec.Length > 0 ? name : "";
        return true;
    }

    void Resize()
    {
        int n = SeatCount(Mode);
        while (Seats.Count < n) Seats.Add(new LobbySeat());
        while (Seats.Count > n) Seats.RemoveAt(Seats.Count - 1);
    }

    public int SeatOf(int peer) => Seats.FindIndex(s => s.PeerId == peer);

    public bool Seat(int peer, string name, int seat)
    {
        if (seat < 0 || seat >= Seats.Count || !Seats[seat].Empty) return false;
        // Leaving first stops a peer that changes seats from holding two at once. A peer cannot
        // take a bot's seat, because that seat is not Empty.
        Leave(peer);
        Seats[seat].PeerId = peer;
        Seats[seat].Name = name;
        return true;
    }

    public int SeatAnywhere(int peer, string name)
    {
        // Returns -1 when every seat is taken.
        int at = Seats.FindIndex(s => s.Empty);
        if (at >= 0) Seat(peer, name, at);
        return at;
    }

    public void Leave(int peer)
    {
        // Bot and empty seats also have PeerId 0, so Leave(0) must not clear them.
        foreach (var s in Seats) if (s.PeerId == peer && peer != 0) s.Clear();
    }

    public string? StartProblem()
    {
        var sitting = Enumerable.Range(0, Seats.Count).Where(i => !Seats[i].Empty).ToList();
        if (sitting.Count < 2) return "Waiting for players";
        if (sitting.All(i => Seats[i].IsAi)) return "Needs at least one human player";
        // In free-for-all every seat is its own team, so any two players pass this check.
        if (sitting.Select(i => TeamOf(Mode, i)).Distinct().Count() < 2) return "Both teams need a player";
        return null;
    }

    /// <summary>The match as the rules engine wants it: player indices are dense in seat
    /// order, <c>peerOf</c> maps each human's peer to its player index, and a bot carries
    /// its spec separately by player index.</summary>
    public (MatchSetup setup, Dictionary<int, int> peerOf, Dictionary<int, string> bots) BuildSetup(ulong seed)
    {
        var setup = new MatchSetup { Seed = seed };
        var peerOf = new Dictionary<int, int>();
        var bots = new Dictionary<int, string>();
        for (int seat = 0; seat < Seats.Count; seat++)
        {
            var s = Seats[seat];
            if (s.Empty) continue;
            // The player index is the count before Add, so indices stay dense. For example, with
            // seats 0 and 2 filled, players 0 and 1 keep ColorIndex and Slot 0 and 2.
            if (s.IsAi) bots[setup.Players.Count] = s.Ai;
            else peerOf[s.PeerId] = setup.Players.Count;
            setup.Players.Add(new PlayerSetup
            {
                Name = s.Name, Team = TeamOf(Mode, seat), ColorIndex = seat, Slot = seat,
            });
        }
        return (setup, peerOf, bots);
    }

    public byte[] Encode()
    {
        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        // The tag is not read by Decode, so the caller consumes it first.
        o.Write((byte)Msg.Lobby);
        o.Write((byte)Mode); o.Write(Seed); o.Write(Speed); o.Write(LeaderPeer);
        o.Write((byte)Seats.Count);
        foreach (var s in Seats) { o.Write(s.PeerId); o.Write(s.Name); o.Write(s.Ai); }
        return ms.ToArray();
    }

    public static LobbyState Decode(BinaryReader r)
    {
        var s = new LobbyState { Mode = (LobbyMode)r.ReadByte() };
        // The seat list is replaced from the message, so the seat count follows the message, not
        // the mode.
        s.Resize();
        s.Seed = r.ReadString();
        s.Speed = r.ReadSingle();
        s.LeaderPeer = r.ReadInt32();
        int n = r.ReadByte();
        s.Seats.Clear();
        for (int i = 0; i < n; i++)
            s.Seats.Add(new LobbySeat { PeerId = r.ReadInt32(), Name = r.ReadString(), Ai = r.ReadString() });
        return s;
    }
}
