/*
 * Keeps a client's world in step with the server. Predict advances local timers and in-flight
 * shots between deltas, Apply decodes a delta onto a world, and Fingerprint serializes the full
 * state so it can be compared. On the server, WorldReplicator builds each delta by diffing the
 * real world against a shadow world, which it predicts and then patches with the same Apply, so
 * the shadow follows the same steps a client takes. Records holds the per-type encodings used by
 * all three, so the write order and the read order must match field for field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Seldera.Sim.Net;

/// Client-side prediction and full-keyframe world sync.
public static class WorldSync
{
    /// Advances everything the player can see locally: movement, shots in flight, timers.
    /// Growth, sight, income and endgame are not predicted - they arrive as deltas.
    public static void Predict(World w)
    {
        double dt = w.Dt;
        foreach (var s in w.Structures)
        {
            // Build progress counts up while spin-up counts down. A structure in any other state
            // keeps both values unchanged.
            if (s.State == StructureState.Constructing) s.BuildElapsed += dt;
            else if (s.State == StructureState.SpinUp) s.SpinUpLeft = TickTimer.Down(s.SpinUpLeft, dt);
            // Structures without a weapon have no combat timers, so the rest of the loop is
            // skipped for them.
            if (s.Def.Weapon == null) continue;
            s.SinceFired += dt;
            s.Cooldown = TickTimer.Down(s.Cooldown, dt);
            s.SwitchTimer = TickTimer.Down(s.SwitchTimer, dt);
            s.LaunchTimer = TickTimer.Down(s.LaunchTimer, dt);
        }
        foreach (var f in w.Flyers)
        {
            // Flyers are not moved locally. PrevPos is set equal to Pos and only the cooldown
            // advances until the next delta.
            f.PrevPos = f.Pos;
            f.Cooldown = TickTimer.Down(f.Cooldown, dt);
        }
        foreach (var p in w.Projectiles)
        {
            p.PrevPos = p.Pos;
            switch (p.Kind)
            {
                // Anti-air shots are left completely untouched between deltas, PrevPos aside.
                case ProjectileKind.AntiAir:
                    continue;
                case ProjectileKind.Aerial:
                case ProjectileKind.Bomb:
                    // Aerial shots and bombs only burn their fuse here; their position waits for
                    // the next delta.
                    p.FuseLeft = TickTimer.Down(p.FuseLeft, dt);
                    continue;
                default:
                    // Other shots step Speed*dt along their path, capped at the remaining
                    // distance. With speed 10, dt 0.1 and 0.4 left, the step is 0.4 rather than 1.
                    Combat.Advance(p, p.Pos, p.Traveled, Math.Min(p.Speed * dt, p.MaxDistance - p.Traveled));
                    continue;
            }
        }
        foreach (var r in w.Rubble) r.TimeLeft = TickTimer.Down(r.TimeLeft, dt);
    }

    /// Applies a keyframe delta to this (shadow) simulation; returns its events.
    public static List<SimEvent> Apply(World m, byte[] delta)
    {
        // Fields are read in exactly the order NextDelta writes them: the world header, then for
        // each record type a list of departed ids followed by the changed records.
        using var r = new BinaryReader(new MemoryStream(delta));
        m.Tick = r.ReadInt64();
        m.Time = r.ReadDouble();
        m.Countdown = r.ReadDouble();
        m.PulseTimer = r.ReadDouble();
        m.NodeSpawnAccumulator = r.ReadDouble();
        m.GameOver = r.ReadBoolean();
        m.WinningTeam = r.ReadInt32();

        // Departed player ids are read and discarded. Players are never removed; ReadPlayer
        // updates them in place.
        for (int n = r.ReadInt32(); n > 0; n--) r.ReadInt32(); // departed players
        for (int n = r.ReadInt32(); n > 0; n--) Records.ReadPlayer(r, m);

        // departed nodes
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var node = m.GetNode(r.ReadInt32());
            // Ids this world does not hold are skipped, so a departure for something already gone
            // is harmless.
            if (node != null) m.RemoveNode(node);
        }
        for (int n = r.ReadInt32(); n > 0; n--) Records.ReadNode(r, m);

        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var s = m.GetStructure(r.ReadInt32());
            if (s != null) m.RemoveStructure(s);
        }
        for (int n = r.ReadInt32(); n > 0; n--) Records.ReadStructure(r, m);

        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var f = m.GetFlyer(r.ReadInt32());
            // Departed flyers, like departed projectiles below, are only flagged Dead here and not
            // removed from their list.
            if (f != null) f.Dead = true;
        }
        for (int n = r.ReadInt32(); n > 0; n--) Records.ReadFlyer(r, m);

        // replicated projectiles keep their id, so existing ones are updated in place;
        // only the genuinely new ones are made here
        var byId = m.Projectiles.ToDictionary(p => p.Id, p => p);
        for (int n = r.ReadInt32(); n > 0; n--)
            if (byId.TryGetValue(r.ReadInt32(), out var dead)) dead.Dead = true;
        for (int n = r.ReadInt32(); n > 0; n--) Records.ReadProjectile(r, m, byId);

        var rubbleGone = new HashSet<int>();
        for (int n = r.ReadInt32(); n > 0; n--) rubbleGone.Add(r.ReadInt32());
        // Rubble is removed outright rather than flagged. The remaining rubble is then indexed so
        // ReadRubble can update entries in place.
        m.Rubble.RemoveAll(rb => rubbleGone.Contains(rb.Id));
        var rbById = m.Rubble.ToDictionary(rb => rb.Id, rb => rb);
        for (int n = r.ReadInt32(); n > 0; n--) Records.ReadRubble(r, m, rbById);

        // Purge runs only after every section has been read, so dead flags set in earlier sections
        // are all in place by then.
        m.Purge();

        // The world's own event list is cleared. The delta's events go back to the caller instead.
        m.Events.Clear();
        var events = new List<SimEvent>();
        for (int n = r.ReadInt32(); n > 0; n--) events.Add(EventCodec.Read(r));
        return events;
    }

    /// Canonical encoding of every simulated byte - the game's full state. Two worlds that
    /// execute the same history agree on these bytes, so this is what the desync guard and the
    /// sync tests compare.
    public static byte[] Fingerprint(World w)
    {
        // Uses the same Records writers as the delta, but writes every record in list order with
        // no counts. It also includes the Occupancy and NodeAt grids, which deltas never carry.
        // Two worlds holding the same records in a different list order therefore give different
        // bytes.
        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        o.Write(w.Tick); o.Write(w.Time); o.Write(w.Countdown); o.Write(w.PulseTimer);
        o.Write(w.NodeSpawnAccumulator); o.Write(w.GameOver); o.Write(w.WinningTeam);
        foreach (var p in w.Players) Records.Write(o, p);
        foreach (var n in w.Nodes) Records.Write(o, n);
        foreach (var s in w.Structures) Records.Write(o, s, w.Data);
        foreach (var f in w.Flyers) Records.Write(o, f);
        foreach (var p in w.Projectiles) Records.Write(o, p);
        foreach (var rb in w.Rubble) Records.Write(o, rb);
        foreach (var c in w.Occupancy) o.Write(c);
        foreach (var n in w.NodeAt) o.Write(n);
        return ms.ToArray();
    }
}

/// Decides which records a delta carries. The server keeps a shadow world holding the state
/// the clients hold - the last keyframe plus every delta since - encodes each record section by
/// section, and ships only what differs from the shadow.
public sealed class WorldReplicator
{
    /// <summary>
    /// _shadow must start equal to what the clients hold. The three streams hold, in turn, an
    /// actual record, the shadow's copy of it, and a section body; they are reused across records
    /// and calls.
    /// </summary>
    private readonly World _shadow;
    private readonly BinaryWriter _wa, _wb, _ws;
    private readonly MemoryStream _a = new MemoryStream(), _b = new MemoryStream(), _section = new MemoryStream();

    public WorldReplicator(World shadow)
    {
        _shadow = shadow;
        _wa = new BinaryWriter(_a); _wb = new BinaryWriter(_b); _ws = new BinaryWriter(_section);
    }

    /// <summary>
    /// Call this once per delta sent, in order. Each call predicts the shadow one tick, writes the
    /// header, the sections and the events, and then applies the result to the shadow so the next
    /// call diffs against the state clients will hold.
    /// </summary>
    public byte[] NextDelta(World actual, IReadOnlyList<SimEvent> events)
    {
        // Predicting first makes the shadow match a client that predicts before applying. Records
        // whose prediction already matches the real world then drop out of the delta.
        WorldSync.Predict(_shadow);

        var ms = new MemoryStream();
        var o = new BinaryWriter(ms);
        o.Write(actual.Tick);
        o.Write(actual.Time); o.Write(actual.Countdown); o.Write(actual.PulseTimer);
        o.Write(actual.NodeSpawnAccumulator);
        o.Write(actual.GameOver); o.Write(actual.WinningTeam);

        var data = actual.Data;
        // The section order must match the read order in Apply: players, nodes, structures,
        // flyers, projectiles, rubble.
        Section(o, actual.Players, _shadow.Players, p => p.Id, Records.Write);

        Section(o, actual.Nodes, _shadow.Nodes, n => n.Id, Records.Write);

        Section(o, actual.Structures, _shadow.Structures, s => s.Id, (w, s) => Records.Write(w, s, data));
        Section(o, actual.Flyers, _shadow.Flyers, f => f.Id, Records.Write);
        Section(o, actual.Projectiles, _shadow.Projectiles, p => p.Id, Records.Write);
        Section(o, actual.Rubble, _shadow.Rubble, rb => rb.Id, Records.Write);

        o.Write(events.Count);
        foreach (var e in events) EventCodec.Write(o, e);

        var delta = ms.ToArray();
        // Going through the client's decoder leaves the shadow holding exactly what the delta
        // encoded, including any prediction clients make.
        WorldSync.Apply(_shadow, delta); // same decoder the client uses
        return delta;
    }

    /// Ids departed, then the records the shadow copy does not already hold.
    private void Section<T>(BinaryWriter o, IReadOnlyList<T> actual, IReadOnlyList<T> shadow,
        Func<T, int> id, Action<BinaryWriter, T> write)
    {
        // Maps each shadow id to its record; if an id appears twice, the later record wins.
        var have = new Dictionary<int, T>(shadow.Count);
        foreach (var x in shadow) have[id(x)] = x;
        var live = new HashSet<int>();
        foreach (var x in actual) live.Add(id(x));

        // Departed ids are those present in the shadow but absent from the actual list.
        var departed = have.Keys.Where(k => !live.Contains(k)).ToList();
        o.Write(departed.Count);
        foreach (var k in departed) o.Write(k);

        // The body is buffered because its record count n is known only after all comparisons, yet
        // it must precede the records in the stream.
        _section.SetLength(0);
        int n = 0;
        foreach (var x in actual)
        {
            _a.SetLength(0);
            // Each actual record is encoded once. If the shadow holds the same id, its copy is
            // encoded too, and the record is skipped when both encodings are byte-identical, for
            // example a shot whose predicted position equals its real one.
            write(_wa, x);
            _wa.Flush();
            if (have.TryGetValue(id(x), out var held))
            {
                _b.SetLength(0);
                write(_wb, held);
                _wb.Flush();
                // GetBuffer returns the whole backing array, so both spans are cut to Length to
                // leave out stale bytes from earlier, longer records.
                if (_a.GetBuffer().AsSpan(0, (int)_a.Length).SequenceEqual(_b.GetBuffer().AsSpan(0, (int)_b.Length)))
                    continue;
            }
            _ws.Write(_a.GetBuffer(), 0, (int)_a.Length);
            n++;
        }
        _ws.Flush();

        o.Write(n);
        o.Write(_section.GetBuffer(), 0, (int)_section.Length);
    }
}

/// Records shared between the delta, the fingerprint and the shadow.
internal static class Records
{
    // floats pass through unrounded: the keyframe predicts movement before applying, so an approximation would drift
    static void Write(BinaryWriter o, V2 v) { o.Write(v.X); o.Write(v.Y); }
    static V2 ReadV2(BinaryReader r) { return new V2(r.ReadDouble(), r.ReadDouble()); }
    /// <summary>
    /// A bool flag precedes each string so that a null reads back as null.
    /// </summary>
    static void WriteText(BinaryWriter o, string s) { o.Write(s != null); if (s != null) o.Write(s); }
    static string ReadText(BinaryReader r) => r.ReadBoolean() ? r.ReadString() : null;

    public static void Write(BinaryWriter o, Player p)
    {
        // The player id is written as one byte and read back as an index into Players, so ids must
        // fit in 0..255.
        o.Write((byte)p.Id); o.Write(p.Flux); o.Write(p.Eliminated); o.Write(p.CoreId); o.Write(p.LastPulseIncome);
        var s = p.Stats;
        o.Write(s.FluxGained); o.Write(s.FluxMined); o.Write(s.FluxSpent); o.Write(s.CombatPlaced);
        o.Write(s.InfraPlaced); o.Write(s.UnitsLost); o.Write(s.EliminatedAt);
        // Slot counts are written as single bytes, which limits the slot arrays to 255 entries
        // each.
        o.Write((byte)p.Tech.CommonSlots.Length);
        foreach (var u in p.Tech.CommonSlots) WriteText(o, u);
        o.Write((byte)p.Tech.Elements.Count);
        foreach (var e in p.Tech.Elements)
        {
            o.Write((byte)e.Element); o.Write(e.ThirdUnlocked); o.Write((byte)e.Slots.Length);
            foreach (var u in e.Slots) WriteText(o, u);
        }
    }

    /// <summary>
    /// A delta never creates players; the id selects an existing entry.
    /// </summary>
    public static void ReadPlayer(BinaryReader r, World m)
    {
        var p = m.Players[r.ReadByte()];
        p.Flux = r.ReadDouble();
        p.Eliminated = r.ReadBoolean();
        p.CoreId = r.ReadInt32();
        p.LastPulseIncome = r.ReadDouble();
        var s = p.Stats;
        s.FluxGained = r.ReadDouble(); s.FluxMined = r.ReadDouble(); s.FluxSpent = r.ReadDouble();
        s.CombatPlaced = r.ReadInt32(); s.InfraPlaced = r.ReadInt32(); s.UnitsLost = r.ReadInt32();
        s.EliminatedAt = r.ReadDouble();
        int nc = r.ReadByte();
        // Slots beyond the local array's length are still read so the stream stays aligned, but
        // they are dropped.
        for (int i = 0; i < nc; i++) { var u = ReadText(r); if (i < p.Tech.CommonSlots.Length) p.Tech.CommonSlots[i] = u; }
        // A player's element techs are rebuilt from scratch every time that player's record
        // arrives.
        p.Tech.Elements.Clear();
        for (int n = r.ReadByte(); n > 0; n--)
        {
            var e = new ElementTech { Element = (Element)r.ReadByte(), ThirdUnlocked = r.ReadBoolean() };
            int ns = r.ReadByte();
            for (int i = 0; i < ns; i++) { var u = ReadText(r); if (i < e.Slots.Length) e.Slots[i] = u; }
            p.Tech.Elements.Add(e);
        }
    }

    public static void Write(BinaryWriter o, ResourceNode n)
    {
        // Coordinates are written as shorts, so they must fit in -32768..32767.
        o.Write(n.Id); o.Write((short)n.X); o.Write((short)n.Y); o.Write(n.Initial);
        o.Write(n.Amount); o.Write(n.NodejackId);
    }

    public static void ReadNode(BinaryReader r, World m)
    {
        int id = r.ReadInt32(), x = r.ReadInt16(), y = r.ReadInt16();
        double initial = r.ReadDouble();
        // Position and initial amount only take effect when the node is new; an existing node
        // keeps its own values.
        var n = m.GetNode(id) ?? m.MirrorNode(id, x, y, initial);
        n.Amount = r.ReadDouble();
        n.NodejackId = r.ReadInt32();
    }

    /// <summary>
    /// The unit definition is sent as its index in data.UnitList, so both sides must load the same
    /// GameData in the same order.
    /// </summary>
    public static void Write(BinaryWriter o, Structure s, GameData data)
    {
        o.Write(s.Id);
        o.Write((ushort)UnitIndex(data, s.Def));
        o.Write((byte)s.Owner); o.Write((byte)s.Team); o.Write((short)s.X); o.Write((short)s.Y);
        o.Write((byte)s.Facing); o.Write((byte)s.State); o.Write(s.BuildTotal); o.Write(s.BuildElapsed);
        o.Write(s.SpinUpLeft); o.Write(s.Hp); o.Write(s.MaxHp);
        o.Write(s.Target.Id); o.Write(s.Target.IsFlyer); o.Write(s.Cooldown); o.Write(s.RampCount);
        o.Write((byte)s.AimDir); o.Write(s.SwitchTimer); o.Write(s.LaunchTimer);
        o.Write(s.ActiveFlyers); o.Write(s.SinceFired);
        o.Write(s.NodeId);
    }

    public static void ReadStructure(BinaryReader r, World m)
    {
        int id = r.ReadInt32();
        var def = m.Data.UnitList[r.ReadUInt16()];
        int owner = r.ReadByte(), team = r.ReadByte();
        int x = r.ReadInt16(), y = r.ReadInt16();
        var facing = (Facing)r.ReadByte();
        // spawns for a building the client has not seen yet
        var s = m.GetStructure(id) ?? m.MirrorStructure(id, def, owner, team, x, y, facing);
        s.Owner = owner;
        s.State = (StructureState)r.ReadByte();
        s.BuildTotal = r.ReadDouble(); s.BuildElapsed = r.ReadDouble(); s.SpinUpLeft = r.ReadDouble();
        s.Hp = r.ReadDouble(); s.MaxHp = r.ReadDouble();
        int tid = r.ReadInt32();
        s.Target = new TargetRef(tid, r.ReadBoolean());
        s.Cooldown = r.ReadDouble(); s.RampCount = r.ReadInt32();
        s.AimDir = (Facing)r.ReadByte(); s.SwitchTimer = r.ReadDouble(); s.LaunchTimer = r.ReadDouble();
        s.ActiveFlyers = r.ReadInt32();
        s.SinceFired = r.ReadDouble();
        s.NodeId = r.ReadInt32();
    }

    /// <summary>
    /// Matching is by reference, so a definition with equal content that is a different object
    /// throws.
    /// </summary>
    static int UnitIndex(GameData data, UnitDef def)
    {
        var list = data.UnitList;
        for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], def)) return i;
        throw new InvalidOperationException($"Unit {def.Id} is not in this GameData");
    }

    public static void Write(BinaryWriter o, Flyer f)
    {
        o.Write(f.Id);
        // Flyer definitions are sent by their Id string and looked up in Data.Flyers under that
        // key.
        o.Write(f.Def.Id);
        o.Write((byte)f.Owner); o.Write((byte)f.Team); o.Write(f.HomeId);
        Write(o, f.Pos); Write(o, f.PrevPos); Write(o, f.Heading);
        o.Write(f.Hp); o.Write(f.MaxHp); o.Write(f.TargetId); o.Write(f.Attacking); o.Write(f.Cooldown);
        o.Write(f.ShotsLeft); o.Write(f.LifeLeft);
    }

    public static void ReadFlyer(BinaryReader r, World m)
    {
        int id = r.ReadInt32();
        var def = m.Data.Flyers[r.ReadString()];
        int owner = r.ReadByte(), team = r.ReadByte();
        int home = r.ReadInt32();
        // As with structures, definition, owner, team and home only take effect when the flyer is
        // created.
        var f = m.GetFlyer(id) ?? m.MirrorFlyer(id, def, owner, team, home);
        f.Pos = ReadV2(r); f.PrevPos = ReadV2(r); f.Heading = ReadV2(r);
        f.Hp = r.ReadDouble(); f.MaxHp = r.ReadDouble(); f.TargetId = r.ReadInt32();
        f.Attacking = r.ReadBoolean(); f.Cooldown = r.ReadDouble();
        f.ShotsLeft = r.ReadInt32(); f.LifeLeft = r.ReadDouble();
    }

    public static void Write(BinaryWriter o, Projectile p)
    {
        o.Write(p.Id);
        o.Write((byte)p.Owner); o.Write((byte)p.Team); o.Write((byte)p.Kind); o.Write(p.Visual);
        o.Write(p.Speed); o.Write(p.MaxDistance); o.Write(p.Target.Id); o.Write(p.Target.IsFlyer);
        Write(o, p.Pos); Write(o, p.PrevPos); Write(o, p.Dir); o.Write(p.Traveled); o.Write(p.FuseLeft);
    }

    /// <summary>
    /// Identity fields are read for every record but used only for a new shot. An existing
    /// projectile takes only position, direction, distance traveled and fuse.
    /// </summary>
    public static void ReadProjectile(BinaryReader r, World m, Dictionary<int, Projectile> byId)
    {
        int id = r.ReadInt32();
        int owner = r.ReadByte(), team = r.ReadByte();
        var kind = (ProjectileKind)r.ReadByte();
        string visual = r.ReadString();
        double speed = r.ReadDouble(), maxDist = r.ReadDouble();
        var target = new TargetRef(r.ReadInt32(), r.ReadBoolean());

        // existing projectiles are found again by id; only new ones are created
        if (!byId.TryGetValue(id, out var p))
        {
            p = new Projectile { Id = id, Owner = owner, Team = team, Kind = kind, Visual = visual,
                Speed = speed, MaxDistance = maxDist, Target = target };
            m.Projectiles.Add(p);
            byId[id] = p;
        }
        p.Pos = ReadV2(r); p.PrevPos = ReadV2(r); p.Dir = ReadV2(r);
        p.Traveled = r.ReadDouble(); p.FuseLeft = r.ReadDouble();
    }

    public static void Write(BinaryWriter o, Rubble rb)
    {
        o.Write(rb.Id); o.Write((short)rb.X); o.Write((short)rb.Y); o.Write((byte)rb.Size); o.Write(rb.TimeLeft);
    }

    public static void ReadRubble(BinaryReader r, World m, Dictionary<int, Rubble> byId)
    {
        int id = r.ReadInt32();
        int x = r.ReadInt16(), y = r.ReadInt16(), size = r.ReadByte();
        // Position and size apply only to new rubble. Existing rubble takes only its TimeLeft.
        if (!byId.TryGetValue(id, out var rb))
        {
            rb = new Rubble { Id = id, X = x, Y = y, Size = size };
            m.Rubble.Add(rb);
            byId[id] = rb;
        }
        rb.TimeLeft = r.ReadDouble();
    }
}
