/*
 * Builds an open showcase map and fills it with every non-core unit, already finished, plus a row
 * of nodes whose remaining amounts step down from full to 5%. Layout places one entry per
 * NodeStages value along row 6, and Apply finds those same nodes by that row and x range to scale
 * them, so the two must agree on positions.
 */
using System.Collections.Generic;
using System.Linq;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>Static gallery of every unit plus the economy demo: a line of nodes grading 100%→5%.</summary>
public static class GalleryScenario
{
    public static MapLayout Layout()
    {
        var rows = Enumerable.Repeat(new string('.', 96), 56).ToList();
        var cores = new List<(int, int)> { (8, 6), (14, 6) };
        // Gives (22,6), (27,6) … (72,6): one position per stage, 5 tiles apart.
        cores.AddRange(NodeStages.Select((_, i) => (22 + i * 5, 6)));
        return MapGenerator.FromRows(rows, new() { (2, 44), (84, 44) }, cores, seed: 1);
    }

    /// <summary>11 nodes from 100% down to 5%, spaced in the open so each is individually influence-connected.</summary>
    private static readonly double[] NodeStages = { 1.0, .9, .8, .7, .6, .5, .4, .3, .2, .1, .05 };

    public static void Apply(GameSession session)
    {
        var w = session.World;
        // Sorting by x pairs the k-th node with the k-th stage, so the node at x 32 keeps 0.8 of
        // its Initial amount.
        foreach (var (nd, k) in w.Nodes.Where(nd => nd.Y == 6 && nd.X >= 22).OrderBy(nd => nd.X).Select((nd, k) => (nd, k)))
            nd.Amount = nd.Initial * NodeStages[k];

        var p1 = w.Players[0]; var p2 = w.Players[1];
        var units = w.Data.UnitList.Where(u => u.Category != UnitCategory.Core).ToList();
        const int colLo = 6, rowLo = 12;
        int i = 0;
        foreach (var def in units)
        {
            var pl = (i % 2 == 0) ? p1 : p2;
            // Eight columns 6 apart and rows 7 apart: i = 9 lands at column 12, row 19, owned by
            // p2.
            int col = colLo + (i % 8) * 6, row = rowLo + (i / 8) * 7;
            if (def.Role == InfraRole.Nodejack)
            {
                // Snap each roster nodejack onto the first node that has none yet
                var nd = w.Nodes.First(n => n.NodejackId == 0);
                Spawn(w, def, pl, nd.X, nd.Y);
            }
            else Spawn(w, def, pl, col, row, Facing.South);
            i++;
        }

        // Emitters & backline
        Spawn(w, w.Data.Units["skimmer_bay"], p1, 30, 36, Facing.East);
        Spawn(w, w.Data.Units["stormray_dock"], p1, 30, 41, Facing.East);
        Spawn(w, w.Data.Units["ashdrop_rack"], p1, 30, 46, Facing.East);
        Spawn(w, w.Data.Units["shieldpost"], p2, 52, 38, Facing.North);
        Spawn(w, w.Data.Units["ironroot_bastion"], p2, 52, 43, Facing.North);
        Spawn(w, w.Data.Units["tidewatch_array"], p2, 47, 41, Facing.North);
        Spawn(w, w.Data.Units["crossrail"], p1, 62, 36, Facing.North);
        Spawn(w, w.Data.Units["fire_relay"], p2, 75, 36, Facing.North);
    }

    private static void Spawn(World w, UnitDef def, Player owner, int x, int y, Facing f = Facing.North)
    {
        // Build time zero plus forcing Active shows each piece finished at once.
        var s = w.AddStructure(def, owner, x, y, f, 0);
        s.State = StructureState.Active;
    }
}
