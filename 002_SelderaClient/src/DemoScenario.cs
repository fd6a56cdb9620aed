using System;
using System.Collections.Generic;
using System.Linq;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>
/// Demo loadouts and a ready-to-fight front so the build can be watched and played without the full table UI.
/// Each player gets a different element, common slots, and a small line in front of their core.
/// </summary>
public static class DemoScenario
{
    private record Loadout(Element Element, string[] ElementUnits, string[] Front);

    private static readonly Loadout[] Loadouts =
    {
        new(Element.Fire, new[] { "pyrelance", "cinderfan", "ashdrop_rack" },
            new[] { "pyrelance", "cinderfan", "shieldpost", "picket_turret", "crossrail", "ashdrop_rack", "skimmer_bay" }),
        new(Element.Water, new[] { "surge_driver", "tidewatch_array", "tideglass_ward" },
            new[] { "surge_driver", "tidewatch_array", "tideglass_ward", "crossrail", "picket_turret", "skimmer_bay", "surge_driver" }),
    };

    public static void Apply(GameSession session)
    {
        var w = session.World;
        for (int i = 0; i < w.Players.Count; i++)
        {
            var p = w.Players[i];
            // Loadouts cycle by player index, so a third player gets Fire again.
            var lo = Loadouts[i % Loadouts.Length];
            // Flux stays high only while setup runs. Every player drops to 400 once all fronts
            // exist.
            p.Flux = 5000;
            TechRules.Apply(w, new SetCommonSlotCommand(p.Id, 0, "picket_turret"));
            TechRules.Apply(w, new SetCommonSlotCommand(p.Id, 1, "crossrail"));
            TechRules.Apply(w, new SetCommonSlotCommand(p.Id, 2, "skimmer_bay"));
            TechRules.Apply(w, new ChooseElementCommand(p.Id, lo.Element));
            TechRules.Apply(w, new UnlockThirdSlotCommand(p.Id, lo.Element));
            for (int s = 0; s < lo.ElementUnits.Length; s++)
                TechRules.Apply(w, new SetElementSlotCommand(p.Id, lo.Element, s, lo.ElementUnits[s]));
            BuildFront(w, p, lo);
        }
        foreach (var p in w.Players) p.Flux = 400;
    }

    private static void BuildFront(World w, Player p, Loadout lo)
    {
        var core = w.GetStructure(p.CoreId)!;
        var enemyCore = w.Players.Where(o => o.Team != p.Team).Select(o => w.GetStructure(o.CoreId)).First(c => c is not null)!;
        var dir = (enemyCore!.Center - core.Center).Normalized();

        // a small relay spine toward the front so defences have energy
        var relay = w.Data.RelayFor(lo.Element);
        var last = core.Center;
        // Each relay steps 13 tiles on from the last one placed. The spine ends at the first relay
        // with no valid spot.
        for (int i = 0; i < 4; i++)
        {
            var s = PlaceNear(w, p, relay, last + dir * 13, Facing.North, 0, 9);
            if (s is null) break;
            last = s.Center;
        }
        // The side relay turns +90 and the armory -90, so they sit on opposite sides of the spine.
        PlaceNear(w, p, relay, last + dir.Rotated(90) * 6, Facing.North, 0, 8);

        // an armory out toward the front line
        var armory = w.Data.UnitList.First(u => u.Role == InfraRole.Beacon);
        PlaceNear(w, p, armory, core.Center + dir * 30 + dir.Rotated(-90) * 8, Facing.North, 0, 12);

        // then claim the nearest free node with a nodejack so flux income shows climbing
        var nj = w.Data.UnitList.First(u => u.Role == InfraRole.Nodejack);
        // Nodes are tried nearest first, and radius 1 keeps the nodejack on the node.
        var free = w.Nodes.Where(n => !n.Removed && n.NodejackId == 0).OrderBy(n => V2.Distance(n.Rect.Center, core.Center));
        foreach (var n in free)
        {
            var placed = PlaceNear(w, p, nj, n.Rect.Center, Facing.North, 0, 1);
            if (placed is not null) break;
        }

        // the arsenal: one of each chosen-element piece facing the enemy
        var f = Math.Abs(dir.X) >= Math.Abs(dir.Y) ? (dir.X > 0 ? Facing.East : Facing.West) : (dir.Y > 0 ? Facing.South : Facing.North);
        // Build times run 3, 4.5, 6 …, so front pieces finish one after another. Skipped ids don't
        // advance t.
        double t = 3;
        foreach (var id in lo.Front)
        {
            if (!w.Data.Units.TryGetValue(id, out var def) || !Placement.IsAvailable(w, p, def)) continue;
            PlaceNear(w, p, def, last + dir * 3, f, t, 10);
            t += 1.5;
        }
    }

    private static Structure? PlaceNear(World w, Player p, UnitDef def, V2 target, Facing facing, double buildTime, int radius)
    {
        // try every spot in the square around the target, nearest first, until one validates
        var spots = new List<(int X, int Y, double Dist)>();
        // Subtracting half the footprint centres it on the target. Footprint 3 at (40, 20) with dx
        // = dy = 0 gives (39, 19).
        int cx = (int)target.X, cy = (int)target.Y;
        for (int dy = -radius; dy <= radius; dy++)
        for (int dx = -radius; dx <= radius; dx++)
            spots.Add((cx + dx - def.Footprint / 2, cy + dy - def.Footprint / 2, dx * dx + dy * dy));

        foreach (var (x, y, _) in spots.OrderBy(c => c.Dist))
        {
            if (!Placement.Validate(w, p.Id, def, x, y).Ok) continue;
            var s = w.AddStructure(def, p, x, y, facing, buildTime);
            if (buildTime <= 0) s.State = StructureState.Active;
            return s;
        }
        return null;
    }
}
