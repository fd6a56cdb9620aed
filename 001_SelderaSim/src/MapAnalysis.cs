using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim;

/// <summary>
/// Read-only structural facts about a map layout: legal build spots per island, which islands can be reached
/// from a core through relay influence, and the room left on the core's own island.
/// </summary>
public sealed class MapAnalysis
{
    /// <summary>Legal 3×3 spots per island.</summary>
    public required int[] Spots3 { get; init; }
    /// <summary>Legal beacon-sized spots per island.</summary>
    public required int[] SpotsBeacon { get; init; }
    /// <summary>Per island: reached from the core's influence, extended through relay influence from every reached island's spots.</summary>
    public required bool[] Reachable { get; init; }
    /// <summary>The island under the core's center.</summary>
    public int HomeIsland { get; init; }
    /// <summary>Legal 3-spots on the home island that don't overlap the core.</summary>
    public int HomeSpots3 { get; init; }
    /// <summary>Non-overlapping 3×3 pieces packed greedily from those spots.</summary>
    public int HomePieces3 { get; init; }

    /// <summary>Islands with a legal 3-spot that are not reachable.</summary>
    public int UnreachableIslands => Enumerable.Range(0, Spots3.Length).Count(i => Spots3[i] > 0 && !Reachable[i]);

    /// <summary>Islands too small for any legal 3-spot.</summary>
    public int TinyIslands => Spots3.Count(n => n == 0);

    /// <summary>Islands with a legal 3-spot but no legal beacon spot.</summary>
    public int NoBeaconIslands => Enumerable.Range(0, Spots3.Length).Count(i => Spots3[i] > 0 && SpotsBeacon[i] == 0);

    /// <param name="slot">Index into the layout's core spots.</param>
    public static MapAnalysis Analyze(MapLayout layout, GameData data, int slot = 0)
    {
        var g = layout.Grid;
        int w = g.Width, h = g.Height, k = g.IslandCount;
        // Falls back to a width of 5 when the unit list has no beacon.
        int beaconWidth = data.UnitList.FirstOrDefault(u => u.Role == InfraRole.Beacon)?.Footprint ?? 5;

        // Land/water prefix sums → O(1) water count per window.
        var water = new int[(w + 1) * (h + 1)];
        // Row 0 and column 0 stay zero, so windows at the grid edge need no bounds checks.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                water[(y + 1) * (w + 1) + x + 1] =
                    (g.Land[g.Index(x, y)] ? 0 : 1) + water[y * (w + 1) + x + 1] + water[(y + 1) * (w + 1) + x] - water[y * (w + 1) + x];
        // Counts water tiles in the s×s window with top-left (x, y) from four corners of the sums.
        int WaterCount(int x, int y, int s) => water[(y + s) * (w + 1) + x + s] - water[y * (w + 1) + x + s]
            - water[(y + s) * (w + 1) + x] + water[y * (w + 1) + x];

        int[] spots3 = new int[k], spotsBeacon = new int[k];
        int ValidSpot(int x, int y, int s)
        {
            // A spot must lie wholly on the grid, and -1 marks no legal spot.
            if (x < 0 || y < 0 || x + s > w || y + s > h) return -1;
            int mx = x + s / 2, my = y + s / 2; // footprint midpoint == center for odd sizes
            // The midpoint tile must be land and decides the island, and up to MaxGapTiles(s)
            // water tiles are allowed inside the footprint.
            return g.IsLand(mx, my) && WaterCount(x, y, s) <= data.MaxGapTiles(s) ? g.Island(mx, my) : -1;
        }
        int[] spotIsland = new int[w * h];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int island3 = ValidSpot(x, y, 3);
            // Only 3×3 spots are kept per tile, so reach and home packing use these alone.
            spotIsland[y * w + x] = island3;
            if (island3 >= 0) spots3[island3]++;
            int islandBeacon = ValidSpot(x, y, beaconWidth);
            if (islandBeacon >= 0) spotsBeacon[islandBeacon]++;
        }

        var (sx, sy) = layout.CoreSpots[slot];
        int coreSize = data.CoreDef.Footprint;
        var coreCenter = new V2(sx + coreSize * 0.5, sy + coreSize * 0.5);
        double coreRange = data.Tiles(data.CoreDef.InfluenceRange);
        // The shortest relay range is used. With no relay it is 0, which adds no reach beyond the
        // core's disc.
        double relayRange = (from u in data.UnitList where u.Role == InfraRole.Relay select data.Tiles(u.InfluenceRange)).DefaultIfEmpty(0).Min();

        var reachable = new bool[k];
        var queue = new Queue<int>();
        void Visit(int island)
        {
            if (island < 0 || reachable[island]) return;
            reachable[island] = true;
            queue.Enqueue(island);
        }
        // Scans only the disc's bounding box, not every spot on the map.
        void VisitDisc(V2 c, double r, Action<int> visit)
        {
            // A spot with top-left x is centered at x + 1.5, so the scanned indices are center −
            // 1.5 ± r, clamped to the grid.
            int minSx = Math.Max(0, (int)Math.Floor(c.X - 1.5 - r)), maxSx = Math.Min(w - 1, (int)Math.Ceiling(c.X - 1.5 + r));
            int minSy = Math.Max(0, (int)Math.Floor(c.Y - 1.5 - r)), maxSy = Math.Min(h - 1, (int)Math.Ceiling(c.Y - 1.5 + r));
            for (int y = minSy; y <= maxSy; y++)
                for (int x = minSx; x <= maxSx; x++)
                {
                    int island = spotIsland[y * w + x];
                    // Spots of reached islands are skipped, and Visit enqueues each island at most
                    // once, so the fill ends.
                    if (island < 0 || reachable[island]) continue;
                    double dx = x + 1.5 - c.X, dy = y + 1.5 - c.Y; // distance from the spot's center
                    if (dx * dx + dy * dy <= r * r) visit(island);
                }
        }
        int homeIsland = g.Island(sx + coreSize / 2, sy + coreSize / 2);
        VisitDisc(coreCenter, coreRange, Visit);
        // Flood fill: every spot on a reached island extends reach by the relay range.
        var islandSpots = new List<int>[k];
        for (int i = 0; i < k; i++) islandSpots[i] = [];
        // Each list is built in row-major order, which sets the order of the greedy packing below.
        for (int z = 0; z < w * h; z++) if (spotIsland[z] >= 0) islandSpots[spotIsland[z]].Add(z);
        while (queue.Count > 0)
        {
            int island = queue.Dequeue();
            foreach (int z in islandSpots[island])
                VisitDisc(new V2(z % w + 1.5, z / w + 1.5), relayRange, Visit);
        }

        // Home island: legal 3-spots clear of the core, and how many non-overlapping pieces they pack into.
        bool OverlapsCore(int x, int y) => x < sx + coreSize && x + 3 > sx && y < sy + coreSize && y + 3 > sy;
        int homeSpots = 0, homePieces = 0;
        if (homeIsland >= 0)
        {
            // Marks tiles covered by placed pieces. Packing is first-fit in row-major order, so
            // the count depends on that order.
            var covered = new bool[w * h];
            foreach (int z in islandSpots[homeIsland])
            {
                int x = z % w, y = z / w;
                if (OverlapsCore(x, y)) continue;
                homeSpots++;
                bool free = true;
                for (int dy = 0; dy < 3 && free; dy++)
                    for (int dx = 0; dx < 3 && free; dx++)
                        free = !covered[(y + dy) * w + x + dx];
                if (!free) continue;
                homePieces++;
                for (int dy = 0; dy < 3; dy++)
                    for (int dx = 0; dx < 3; dx++)
                        covered[(y + dy) * w + x + dx] = true;
            }
        }

        return new MapAnalysis { Spots3 = spots3, SpotsBeacon = spotsBeacon, Reachable = reachable, HomeIsland = homeIsland, HomeSpots3 = homeSpots, HomePieces3 = homePieces };
    }
}
