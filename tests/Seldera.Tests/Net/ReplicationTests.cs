using Seldera.Sim;
using Seldera.Sim.Net;

namespace Seldera.Tests.Net;

public class ReplicationTests
{
    /// <summary>The host's side of a two-player lobby as NetHost.BeginMatch builds it, the mirror as NetClient
    /// builds it from the MatchStart bytes and the first delta, then GameSession's per-delta Predict and Apply.</summary>
    [Fact]
    public void MirrorFromMatchStartAndDeltasKeepsTheHostsFingerprint()
    {
        var data = TestData.Game();
        var lobby = new LobbyState();
        lobby.SeatAnywhere(1, "Host");
        lobby.SeatAnywhere(2, "Guest");
        var (setup, peerOf, _) = lobby.BuildSetup(42);
        setup.CountdownSeconds = 1;
        // One island with the cores close enough to fight within the run.
        var layout = MapGenerator.FromRows(Enumerable.Repeat(new string('#', 48), 18).ToList(), [(2, 4), (37, 4)],
            [(4, 14), (42, 14), (23, 1)]);
        var start = new MatchStart(TestData.Read("data/balance.json"), TestData.Read("data/units.json"), setup, layout, lobby.Speed).Encode();
        var host = new Simulation(data, setup, layout);
        var replicator = new WorldReplicator(World.CreateMirror(data, setup, layout));

        var received = MatchStart.Decode(start);
        Assert.Equal(layout.Grid.Land, received.Layout.Grid.Land);
        var mirror = World.CreateMirror(GameData.Load(received.BalanceJson, received.UnitsJson), received.Setup, received.Layout);
        var seen = new List<SimEvent>();
        for (int tick = 0; tick < 900; tick++)
        {
            if (tick % 5 == 0)
                foreach (var player in peerOf.Values)
                    if (Order(host.World, player) is { } order)
                        host.Enqueue(CommandCodec.Decode(CommandCodec.Encode(order), player));
            host.Step();
            var ticked = host.World.DrainEvents().ToList();
            var delta = replicator.NextDelta(host.World, ticked);
            WorldSync.Predict(mirror);
            var events = WorldSync.Apply(mirror, delta);
            Assert.Equal(ticked, events);
            Assert.Equal(WorldSync.Fingerprint(host.World), WorldSync.Fingerprint(mirror));
            seen.AddRange(events);
        }
        // The run covered building, flyers and kills.
        Assert.Contains(seen, e => e is StructurePlacedEvent);
        Assert.Contains(seen, e => e is FlyerDestroyedEvent);
        Assert.Contains(seen, e => e is StructureDestroyedEvent);
    }

    /// <summary>One order a player would give next: fill an empty workshop slot, take an element and fill its slots,
    /// claim a free crystal, else save for the next armed unit and build it at the legal spot nearest the enemy core.</summary>
    static Command? Order(World w, int player)
    {
        var p = w.PlayerById(player);
        var tech = w.Data.Balance.Tech;
        var common = w.Data.DefaultOrder("common").Except(p.Tech.CommonSlots).FirstOrDefault();
        int slot = Array.IndexOf(p.Tech.CommonSlots, null);
        if (slot >= 0 && slot < tech.CommonSlots && common != null) return new SetCommonSlotCommand(player, slot, common);
        var element = player == 0 ? Element.Fire : Element.Air;
        if (p.Tech.Get(element) is not { } et) return new ChooseElementCommand(player, element);
        slot = Array.IndexOf(et.Slots, null);
        if (slot >= 0 && slot < et.SlotCount(tech))
            return new SetElementSlotCommand(player, element, slot, w.Data.DefaultOrder(GameData.UnitSetKey(element)).Except(et.Slots).First()!);

        var enemy = w.GetStructure(w.Players[1 - player].CoreId)!.Center;
        foreach (var n in w.Nodes)
            if (Placement.Validate(w, player, w.Data.Units["nodejack"], n.X, n.Y).Ok) return new PlaceCommand(player, "nodejack", n.X, n.Y, Facing.North);
        // Each armed unit in turn, saving up for it.
        var armed = w.Data.UnitList.Where(u => u.Weapon != null && Placement.IsAvailable(w, p, u)).ToList();
        var def = armed[w.Structures.Count(s => s.Owner == player) % armed.Count];
        if (w.Data.CostOf(def) > p.Flux) return null;
        foreach (var t in Enumerable.Range(0, w.Map.Width * w.Map.Height).Select(i => new V2(i % w.Map.Width, i / w.Map.Width))
                     .OrderBy(t => Math.Abs(t.X - enemy.X) + Math.Abs(t.Y - enemy.Y)))
            if (Placement.Validate(w, player, def, (int)t.X, (int)t.Y).Ok)
                return new PlaceCommand(player, def.Id, (int)t.X, (int)t.Y, enemy.X > t.X ? Facing.East : Facing.West);
        return null;
    }
}
