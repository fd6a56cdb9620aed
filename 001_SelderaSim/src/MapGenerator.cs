/*
 * Builds seeded tile maps for two or more players from a Voronoi diagram. Seeds are scattered
 * around mirrored core spots and some cells are marked water; land cells are merged into capped
 * islands, rivers are cut along the borders between groups, and the result is rasterised into a
 * MapGrid before node patches are placed in mirrored groups. Generate retries with derived seeds
 * until land is shared fairly, and GenerateOnce retries Build with a shrinking home clearance
 * until each start island is small enough. Positions come from an Rng built on the scatter value,
 * while water, merge and river choices hash the plain seed.
 */
namespace Seldera.Sim;

/// Map generation, bit-for-bit compatible with the JS simulator
/// (web/sim.js / web/kernel.js). Every value below is kept as a double — the JavaScript
/// code computes in doubles, and snapping to floats here would change the rounding and
/// display different maps for the same seed.
public static class MapGenerator
{
    /// <summary>
    /// A core spot is the top-left tile of a 9×9 square. Centres use Core / 2.0 = 4.5, but the
    /// island lookup in GenerateOnce uses the integer Core / 2 = 4.
    /// </summary>
    private const int Core = 9; // tiles per side of a player's square starting land
    /// <summary>
    /// Any tile whose centre is within 7.5 of a core centre is land, whatever the margin, water or
    /// river tests would say.
    /// </summary>
    private const double CoreClearRadius = 7.5;
    /// <summary>
    /// Scales the radius of a circle whose area is MaxCoreIslandTiles. For 200 tiles: sqrt(200/π) ≈
    /// 7.98, times 2.2 ≈ 17.55.
    /// </summary>
    private const double HomeClearFactor = 2.2;
    private const int MaxFairAttempts = 100;
    private const int MaxHomeAttempts = 12;
    private const int NodeMirrorSearch = 10;
    /// <summary>
    /// Borders shorter than one tile never merge two cells, though they can still carry a river.
    /// </summary>
    private const double MinMergeBorder = 1.0;

    /// Build a layout from ASCII rows: '~' is water, everything else land.
    public static MapLayout FromRows(IReadOnlyList<string> rows, List<(int, int)> coreSpots,
        List<(int x, int y)>? nodes = null, int symmetry = 1, ulong seed = 0)
    {
        // Width is the longest row, and shorter rows are padded with water. An empty row list
        // makes Max throw.
        int height = rows.Count, width = rows.Max(r => r.Length);
        MapGrid grid = new(width, height);
        for (int ty = 0; ty < height; ty++)
            for (int tx = 0; tx < width; tx++)
                grid.Land[grid.Index(tx, ty)] = tx < rows[ty].Length && rows[ty][tx] != '~';
        // Island labelling fills the island ids and sizes that GenerateOnce reads. The argument
        // here is 1, where Build passes cfg.MinIslandTiles.
        grid.LabelIslands(1);
        // NodeGroups is left unset, and the coreSpots and nodes lists are stored as passed in.
        return new MapLayout { Grid = grid, CoreSpots = coreSpots, Nodes = nodes ?? [], Symmetry = symmetry, Seed = seed };
    }

    public static MapLayout Generate(MapConfig cfg, int playerCount, ulong seed)
        => Generate(cfg, playerCount, seed, false, null);

    public static MapLayout Generate(MapConfig cfg, int playerCount, ulong seed, string sizeKey)
        => Generate(cfg, playerCount, seed, false, sizeKey);

    /// Non-symmetric maps with a land tolerance are regenerated until every player's
    /// share of the land is fair; otherwise the least skewed attempt is returned.
    internal static MapLayout Generate(MapConfig cfg, int playerCount, ulong seed, bool evaluateEveryTile, string? sizeKey = null)
    {
        // Retry attempts build with derived seeds, so the layout's Seed is rewritten to the
        // caller's seed. The other fields are carried over one by one.
        MapLayout Seeded(MapLayout layout) => layout.Seed == seed
            ? layout
            : new MapLayout
            {
                Grid = layout.Grid, CoreSpots = layout.CoreSpots, Nodes = layout.Nodes,
                NodeGroups = layout.NodeGroups, Seed = seed, Symmetry = layout.Symmetry
            };

        bool fair = !cfg.Symmetric && cfg.FairLandTolerance > 0;
        MapLayout? best = null;
        double bestSkew = double.MaxValue;
        for (int attempt = 0; attempt < (fair ? MaxFairAttempts : 1); attempt++)
        {
            // Attempt 0 uses the caller's seed, so a map that is fair on the first try is the same
            // map a single-attempt run would give.
            MapLayout layout = GenerateOnce(cfg, playerCount, attempt == 0 ? seed : Rng.Hash(seed, (ulong)attempt, 8, 0), evaluateEveryTile, sizeKey);
            if (!fair || FairLand(layout, cfg.FairLandTolerance)) return Seeded(layout);
            double skew = LandSkew(layout);
            // The strict comparison keeps the earliest of equally skewed attempts. When fairness
            // is on the loop runs at least once, so best is set by the time it is returned.
            if (skew < bestSkew) { bestSkew = skew; best = layout; }
        }
        return Seeded(best!);
    }

    /// Share of the land tiles nearest to each core; ties go to the lower core index.
    public static double[] LandShares(MapLayout layout)
    {
        MapGrid grid = layout.Grid;
        List<V2> cores = layout.CoreSpots
            .Select(c => new V2(c.X + Core / 2.0, c.Y + Core / 2.0)).ToList();
        int[] count = new int[cores.Count];
        for (int ty = 0; ty < grid.Height; ty++)
            for (int tx = 0; tx < grid.Width; tx++)
                if (grid.Land[grid.Index(tx, ty)])
                {
                    V2 p = new(tx + .5, ty + .5);
                    int owner = 0;
                    for (int i = 1; i < cores.Count; i++)
                        if (V2.Distance(cores[i], p) < V2.Distance(cores[owner], p)) owner = i;
                    count[owner]++;
                }
        // With no land tiles the total is clamped to 1, so every share is 0 instead of NaN. With
        // no cores the result is an empty array.
        double total = Math.Max(1, count.Sum());
        return count.Select(c => c / total).ToArray();
    }

    public static bool FairLand(MapLayout layout, double tolerance)
    {
        double[] shares = LandShares(layout);
        double even = 100.0 / shares.Length;
        // Each share is rounded to a whole percent and compared with a tolerance given as a
        // fraction of the even share. With 4 players and tolerance 0.2, even is 25 and the limit
        // is 5 points: a share of 0.304 rounds to 30 and passes, while 0.306 rounds to 31 and
        // fails.
        return shares.All(s => Math.Abs(Math.Round(100 * s, MidpointRounding.AwayFromZero) - even)
            <= tolerance * even + 1e-9);
    }

    public static double LandSkew(MapLayout layout)
    {
        double[] shares = LandShares(layout);
        double even = 1.0 / shares.Length;
        // The largest deviation from an even share is measured relative to that share. For shares
        // 0.6 and 0.4: even is 0.5, the deviation is 0.1, and the skew is 0.2.
        return shares.Max(s => Math.Abs(s - even)) / even;
    }

    private static MapLayout GenerateOnce(MapConfig cfg, int playerCount, ulong seed, bool evaluateEveryTile, string? sizeKey)
    {
        // This sets the floor for the home clearance. GapMax 4 gives 2 × (6 + 2) = 16.
        double gapRange = 2 * (6 + cfg.GapMax / 2.0);
        double homeClear = Math.Max(gapRange, HomeClearFactor * Math.Sqrt(cfg.MaxCoreIslandTiles / Math.PI));

        // A start can sit on an island larger than the core cap allows. We regenerate
        // with a smaller clearance around the cores until the start's island fits under
        // the cap, shrinking a little more than the area ratio asks for.
        MapLayout? best = null;
        int bestSize = int.MaxValue;
        for (int attempt = 0; attempt < MaxHomeAttempts; attempt++)
        {
            // Only scatter changes between attempts, and Build still gets the original seed. So
            // seed positions and nodes vary, while the hash-based water, merge and river choices
            // keep the same inputs.
            ulong scatter = attempt == 0 ? seed : Rng.Hash(seed, (ulong)attempt, 6, 0);
            MapLayout layout = Build(cfg, playerCount, seed, scatter, evaluateEveryTile, homeClear, sizeKey);
            // Takes the size of the island under each core's tile (x+4, y+4). The largest of these
            // is the one checked against the cap.
            int startIslandTiles = layout.CoreSpots.Max(c => layout.Grid.IslandSizes[layout.Grid.Island(c.X + Core / 2, c.Y + Core / 2)]);
            if (startIslandTiles <= cfg.MaxCoreIslandTiles) return layout;
            if (startIslandTiles < bestSize) { bestSize = startIslandTiles; best = layout; }
            // The clearance shrinks by the square root of the area ratio, times 0.97, and never
            // drops below gapRange. With a cap of 200 and an island of 320: sqrt(0.625) ≈ 0.79, so
            // 17.55 becomes about 13.46.
            homeClear = Math.Max(gapRange, homeClear * Math.Sqrt((double)cfg.MaxCoreIslandTiles / startIslandTiles) * 0.97);
        }
        // The first attempt always beats int.MaxValue, so best is set when all 12 attempts fail.
        return best!;
    }

    private static MapLayout Build(MapConfig cfg, int playerCount, ulong seed,
        ulong scatter, bool evaluateEveryTile, double homeClear, string? sizeKey)
    {
        // Two players share a board mirrored through its centre; more players use four
        // mirrored quadrants.
        int symmetry = playerCount <= 2 ? 2 : 4;
        int nodeSize = cfg.NodeSize;
        double nodeHalf = nodeSize * 0.5;
        MapSizeConfig? mapSize;
        // The size is looked up by sizeKey first, then by the symmetry count as text ("2" or "4").
        // If neither is found an ArgumentException is thrown.
        if (sizeKey == null || !cfg.Sizes.TryGetValue(sizeKey, out mapSize))
            if (!cfg.Sizes.TryGetValue(symmetry.ToString(), out mapSize))
                throw new ArgumentException($"No map size configured for {symmetry} players");
        int w = mapSize.Width, h = mapSize.Height;
        var rng = new Rng(scatter);
        bool sym = cfg.Symmetric;
        int copies = sym ? symmetry : 1;
        // For two players the board is mirrored through a point, so the evaluated half is the left
        // half at full height. That is why cy is h rather than h / 2.
        double cx = w / 2.0, cy = symmetry == 2 ? h : h / 2.0;

        V2 Mirror(V2 p, int g)
        {
            // For four-way symmetry, bit 0 of g flips x and bit 1 flips y, so g = 3 flips both.
            if (symmetry != 2) return new V2((g & 1) != 0 ? w - p.X : p.X, (g & 2) != 0 ? h - p.Y : p.Y);
            return g != 0 ? new V2(w - p.X, h - p.Y) : p;
        }
        (int x, int y) MirrorSpot(int x, int y, int g, int span) => MapLayout.MirrorTile(symmetry, w, h, x, y, span, g);

        // Core spots: the first one sits near the top left corner and the others are its
        // mirror images.
        var baseSpots = new List<(int x, int y)>();
        (int x, int y) start = symmetry == 2 ? (mapSize.CoreInset, h / 2 - 4) : (mapSize.CoreInset, mapSize.CoreInset);
        // Each spot is mirrored with span Core, so the whole 9×9 square lands inside the board.
        for (int i = 0; i < symmetry; i++)
            baseSpots.Add(MirrorSpot(start.x, start.y, i, Core));
        var coreCenters = baseSpots.Select(c => new V2(c.x + Core / 2.0, c.y + Core / 2.0)).ToList();

        double cell = Math.Sqrt(cfg.CellArea);
        double clear = cfg.EdgeSeedClearance;
        double x0 = clear, y0 = clear;
        // Symmetric maps scatter seeds only in the region that is later mirrored. Other maps use
        // the whole board minus the clearance.
        double x1 = sym ? cx : w - clear;
        double y1 = sym && symmetry != 2 ? cy : h - clear;
        // Sets the target number of interior seeds, counting the core seeds: the area divided by
        // CellArea, but at least 8 per region. A 28×28 area with CellArea 49 gives 16.
        int interior = Math.Max(8 * (sym ? 1 : symmetry), (int)((x1 - x0) * (y1 - y0) / cfg.CellArea));
        double minSeedDist = cell * 0.7;
        int coreSeedCount = sym ? 1 : symmetry;
        // Core centres come first. With symmetric terrain only the first one is needed, because
        // the mirrors supply the rest, and coreSeedCount matches that.
        List<V2> baseSeeds = sym ? [coreCenters[0]] : [.. coreCenters];
        // This is rejection sampling with a limit of 60 tries per wanted seed. It can stop short
        // of the target, and seedCount records how many seeds were actually placed.
        for (int tries = 0; baseSeeds.Count < interior && tries < interior * 60; tries++)
        {
            V2 p = new(rng.Range(x0, x1), rng.Range(y0, y1));
            if (!coreCenters.Any(c => V2.Distance(c, p) < homeClear)
                && baseSeeds.All(s => V2.Distance(s, p) >= minSeedDist))
                baseSeeds.Add(p);
        }
        // Indices below seedCount are interior cells. Every seed added after this point is an edge
        // seed.
        int seedCount = baseSeeds.Count;

        double spacing = Math.Max(3.0, cell * cfg.EdgeSeaSpacing);
        // minOut is zero or negative, so the corner seeds sit at or beyond the board corners.
        double minOut = Math.Min(0, cfg.EdgeSeaOffsetMin);
        double Offset() => rng.Range(cfg.EdgeSeaOffsetMin, cfg.EdgeSeaOffsetMax);
        // Spreads seeds along a side, one per step, each jittered to between 20% and 80% of its
        // step and pushed out by a random offset. A length of 30 with spacing 7 gives 4 seeds, 7.5
        // apart.
        void Chain(double length, Func<double, double, V2> place)
        {
            int count = Math.Max(1, (int)Math.Round(length / spacing));
            double step = length / count;
            for (int i = 0; i < count; i++) baseSeeds.Add(place(step * (i + rng.Range(0.2, 0.8)), Offset()));
        }
        if (sym)
        {
            // The bottom edge is only needed for two players, where the mirrored half spans the
            // full height.
            Chain(cy, (t, o) => new(o, t));
            Chain(cx, (t, o) => new(t, o));
            if (symmetry == 2) Chain(cx, (t, o) => new(t, h - o));
            baseSeeds.Add(new(minOut, minOut));
            if (symmetry == 2) baseSeeds.Add(new(minOut, h - minOut));
        }
        else
        {
            Chain(h, (t, o) => new(o, t));
            Chain(h, (t, o) => new(w - o, t));
            Chain(w, (t, o) => new(t, o));
            Chain(w, (t, o) => new(t, h - o));
            foreach (var c in new[] { new V2(minOut, minOut), new V2(w - minOut, minOut), new V2(minOut, h - minOut), new V2(w - minOut, h - minOut) })
                baseSeeds.Add(c);
        }
        int n = baseSeeds.Count;

        bool[] baseWater = new bool[n];
        // Edge seeds are always water. An interior cell is water when its hash falls below
        // WaterCellChance; core cells are forced back to land further down.
        for (int i = 0; i < n; i++) baseWater[i] = i >= seedCount || Rng.Hash01(seed, (ulong)i, 3) < cfg.WaterCellChance;
        // Core seeds are excluded, so the water count adjustments below never touch them.
        List<int> driftable = [.. Enumerable.Range(coreSeedCount, seedCount - coreSeedCount)];
        int needed = cfg.MinWaterCells * (sym ? 1 : symmetry) - driftable.Count(i => baseWater[i]);
        // Land cells are ordered by the same hash used for the chance test, so the cells whose
        // hash is closest above the threshold turn to water first.
        foreach (int i in driftable.Where(i => !baseWater[i]).OrderBy(i => Rng.Hash01(seed, (ulong)i, 3)).Take(Math.Max(0, needed)))
            baseWater[i] = true;
        // A cap of 0 means no cap. Otherwise the water cells with the lowest hashes are kept and
        // the rest are turned back to land.
        if (cfg.MaxWaterCells > 0)
            foreach (int i in driftable.Where(i => baseWater[i]).OrderBy(i => Rng.Hash01(seed, (ulong)i, 3)).Skip(cfg.MaxWaterCells * (sym ? 1 : symmetry)))
                baseWater[i] = false;

        // Mirror g occupies the block g·n to g·n+n−1, so index % n recovers the base seed and
        // index / n recovers the mirror.
        V2[] seeds = new V2[n * copies];
        for (int g = 0; g < copies; g++)
            for (int i = 0; i < n; i++)
                seeds[g * n + i] = Mirror(baseSeeds[i], g);

        var edges = VoronoiEdges(seeds, w, h);

        // Land cells are merged into islands along their shared borders. Water and core
        // cells never merge, and a merge that would grow an island past the cell cap is
        // undone in every mirror.
        int[] parent = Enumerable.Range(0, seeds.Length).ToArray();
        bool[] water = Enumerable.Range(0, seeds.Length).Select(i => baseWater[i % n]).ToArray();
        bool[] coreCell = new bool[seeds.Length];
        for (int g = 0; g < copies; g++)
            for (int i = 0; i < coreSeedCount; i++)
            {
                coreCell[g * n + i] = true;
                water[g * n + i] = false;
            }
        int[] size = Enumerable.Repeat(1, seeds.Length).ToArray();
        // Gives one shared key to a border and all of its mirror images. Each mirror is found by
        // XOR-ing the block index, each pair is ordered, and the smallest packed key wins. With n
        // = 10 and copies = 4, the edge (13, 27) maps to (3, 37).
        ulong MirrorPairKey(int a, int b)
        {
            ulong best = ulong.MaxValue;
            for (int g = 0; g < copies; g++)
            {
                int ma = ((a / n ^ g) * n) + a % n, mb = ((b / n ^ g) * n) + b % n;
                if (ma > mb) (ma, mb) = (mb, ma);
                ulong key = ((ulong)ma << 32) | (uint)mb;
                if (key < best) best = key;
            }
            return best;
        }
        // Path halving keeps later lookups short. Unions always attach the larger root under the
        // smaller one.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        int[] savedParent = new int[parent.Length];
        int[] savedSize = new int[size.Length];
        // Keeps borders that are at least one tile long and lie between two non-core land cells,
        // with mirror images collapsed into one key. Keys are visited in hash order, with the key
        // itself as tie-break, so the order depends only on the seed.
        foreach (ulong key in edges
            .Where(e => V2.Distance(e.P0, e.P1) >= MinMergeBorder && !water[e.A] && !water[e.B]
                        && !coreCell[e.A] && !coreCell[e.B])
            .Select(e => MirrorPairKey(e.A, e.B)).Distinct()
            .OrderBy(k => Rng.Hash01(seed, k, 5)).ThenBy(k => k))
        {
            // A border merges with probability MergeChance, decided by a hash so the outcome is
            // the same on every run.
            if (Rng.Hash01(seed, key, 1) >= cfg.MergeChance) continue;
            int a = (int)(key >> 32), b = (int)(key & 0xFFFFFFFFu);
            // The snapshot lets a merge that fails in any mirror be undone in all of them, keeping
            // the mirrors identical.
            Array.Copy(parent, savedParent, parent.Length); Array.Copy(size, savedSize, size.Length);
            bool fits = true;
            for (int g = 0; g < copies && fits; g++)
            {
                // Mirrors whose cells are already joined are skipped. The loop stops at the first
                // mirror that pushes its island over MaxIslandCells.
                int ra = Find(((a / n ^ g) * n) + a % n), rb = Find(((b / n ^ g) * n) + b % n);
                if (ra != rb)
                {
                    int into = Math.Min(ra, rb), from = Math.Max(ra, rb);
                    parent[from] = into; size[into] += size[from];
                    fits = size[into] <= cfg.MaxIslandCells;
                }
            }
            if (!fits) { Array.Copy(savedParent, parent, parent.Length); Array.Copy(savedSize, size, size.Length); }
        }
        // Resolves every cell to its final island root.
        int[] group = Enumerable.Range(0, seeds.Length).Select(Find).ToArray();

        // Every border between different groups becomes a river unless both of its cells are
        // water. The half-width comes from the mirror key, so mirrored rivers match: GapMin 2,
        // GapMax 4 and a hash of 0.5 give a gap of 3 and a half-width of 1.5.
        var rivers = edges
            .Where(e => group[e.A] != group[e.B] && !(water[e.A] && water[e.B]))
            .Select(e => new River(e.P0, e.P1,
                0.5 * (cfg.GapMin + (cfg.GapMax - cfg.GapMin) * Rng.Hash01(seed, MirrorPairKey(e.A, e.B), 2))))
            .ToList();

        // With symmetric terrain only the first quadrant (or half) is evaluated; the rest
        // of the board is its mirror image.
        MapGrid grid = new(w, h);
        int fx = w / 2, fy = symmetry == 2 ? h : h / 2;
        // The tests run in order: core radius, edge margin, nearest seed (ties go to the lowest
        // index), water, then rivers.
        bool Land(int x, int y)
        {
            V2 p = new(x + 0.5, y + 0.5);
            foreach (V2 c in coreCenters) if (V2.Distance(p, c) < CoreClearRadius) return true;
            int margin = cfg.EdgeMargin;
            if (x < margin || y < margin || x >= w - margin || y >= h - margin) return false;
            int owner = -1;
            double best = double.MaxValue;
            for (int i = 0; i < seeds.Length; i++)
            {
                double d = (seeds[i] - p).LengthSq;
                if (d < best) { best = d; owner = i; }
            }
            if (water[owner]) return false;
            foreach (River r in rivers) if (r.Near(p)) return false;
            return true;
        }
        // Every tile is computed when this is asked for or when the terrain is not symmetric.
        // Otherwise each tile of the first region is copied to its mirrored positions.
        if (evaluateEveryTile || !sym)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) grid.Land[grid.Index(x, y)] = Land(x, y);
        }
        else
        {
            for (int y = 0; y < fy; y++)
                for (int x = 0; x < fx; x++)
                {
                    bool land = Land(x, y);
                    for (int m = 0; m < symmetry; m++)
                    {
                        (int x2, int y2) = MapLayout.MirrorTile(symmetry, w, h, x, y, 1, m);
                        grid.Land[grid.Index(x2, y2)] = land;
                    }
                }
        }
        // Islands are labelled only after every tile, mirrored copies included, has been written.
        grid.LabelIslands(cfg.MinIslandTiles);

        // Nodes: square patches of land kept clear of the cores and of each other, placed
        // as one group per mirror.
        var nodes = new List<(int x, int y)>();
        var nodeGroups = new List<int>();
        bool NodeFits(int x, int y)
        {
            // Fits only if the square lies inside the board, every tile is land, its centre is far
            // enough from every core centre, and it is far enough from every node already placed,
            // including nodes placed earlier in the current group.
            if (x < 0 || y < 0 || x > w - nodeSize || y > h - nodeSize) return false;
            for (int dy = 0; dy < nodeSize; dy++)
                for (int dx = 0; dx < nodeSize; dx++)
                    if (!grid.IsLand(x + dx, y + dy)) return false;
            V2 p = new(x + nodeHalf, y + nodeHalf);
            foreach (V2 c in coreCenters) if (V2.Distance(p, c) < cfg.NodeCoreExclusion) return false;
            foreach ((int nx, int ny) in nodes)
                if (V2.Distance(p, new(nx + nodeHalf, ny + nodeHalf)) < cfg.NodeMinSpacing) return false;
            return true;
        }
        // A spot in the first quadrant must fit and stay far enough from its own mirrors.
        bool NodeSpotFits(int x, int y)
        {
            // The whole square must lie inside the evaluated region.
            if (x > fx - nodeSize || y > fy - nodeSize || !NodeFits(x, y)) return false;
            V2 p = new(x + nodeHalf, y + nodeHalf);
            // Rejects spots that would sit too close to their own mirror images near the mirror
            // lines.
            for (int m = 1; m < symmetry; m++)
            {
                (int x2, int y2) = MirrorSpot(x, y, m, nodeSize);
                if (V2.Distance(p, new(x2 + nodeHalf, y2 + nodeHalf)) < cfg.NodeMinSpacing) return false;
            }
            return true;
        }
        // Without symmetric terrain a mirrored spot may not fit; take the nearest spot
        // that does within the search radius.
        (int x, int y)? NearestFittingSpot(int x, int y)
        {
            (int x, int y)? found = null;
            int foundDist = int.MaxValue;
            for (int dy = -NodeMirrorSearch; dy <= NodeMirrorSearch; dy++)
                for (int dx = -NodeMirrorSearch; dx <= NodeMirrorSearch; dx++)
                {
                    int d = dx * dx + dy * dy;
                    // Skips offsets outside the circle and offsets no closer than the best found
                    // so far. Among equally close spots the first one scanned is kept.
                    if (d > NodeMirrorSearch * NodeMirrorSearch || d >= foundDist || !NodeFits(x + dx, y + dy)) continue;
                    found = (x + dx, y + dy);
                    foundDist = d;
                }
            return found;
        }
        int target = cfg.NodesPerPlayer, groupsPlaced = 0;
        (int x, int y)? center = null;
        // The attempt limit means fewer than NodesPerPlayer groups can be placed.
        for (int attempt = 0; groupsPlaced < target && attempt < 4000; attempt++)
        {
            int mx, my;
            // When a clump centre is set, 80% of tries are made near it; the rest are drawn
            // anywhere in the region.
            if (center is { } c && rng.NextDouble() < 0.8) { mx = c.x + rng.Range(-6, 7); my = c.y + rng.Range(-6, 7); }
            else { mx = rng.Range(0, fx - nodeSize + 1); my = rng.Range(0, fy - nodeSize + 1); }
            if (!NodeSpotFits(mx, my)) continue;
            // Symmetric terrain adds every mirror of a spot that passed NodeSpotFits, without
            // further checks.
            if (sym)
            {
                for (int m = 0; m < symmetry; m++)
                {
                    (int x2, int y2) = MapLayout.MirrorTile(symmetry, w, h, mx, my, nodeSize, m);
                    nodes.Add((x2, y2));
                }
            }
            else
            {
                int groupStart = nodes.Count;
                nodes.Add((mx, my));
                // The loop stops as soon as a mirror finds no fitting spot, and the unfinished
                // group is then removed.
                for (int m = 1; m < symmetry && nodes.Count == groupStart + m; m++)
                {
                    (int x2, int y2) = MapLayout.MirrorTile(symmetry, w, h, mx, my, nodeSize, m);
                    if (NearestFittingSpot(x2, y2) is { } mirrored) nodes.Add(mirrored);
                }
                if (nodes.Count < groupStart + symmetry)
                {
                    nodes.RemoveRange(groupStart, nodes.Count - groupStart);
                    continue;
                }
            }
            while (nodeGroups.Count < nodes.Count) nodeGroups.Add(groupsPlaced);
            // Every node just added has been tagged with this group index, which keeps nodeGroups
            // parallel to nodes.
            groupsPlaced++;
            // With probability ClumpChance the next attempts cluster around this group's spot.
            center = rng.NextDouble() < cfg.ClumpChance ? (mx, my) : null;
        }
        // CoreSpots holds all mirrored core spots. Seed is the value passed in, which Generate may
        // replace.
        return new MapLayout { Grid = grid, CoreSpots = baseSpots, Nodes = nodes, NodeGroups = nodeGroups,
            Seed = seed, Symmetry = symmetry };
    }

    /// Voronoi edges from a plain half-plane intersection, clipped to the board plus a
    /// 24-tile margin.
    private static List<Edge> VoronoiEdges(V2[] seeds, int w, int h)
    {
        // Every pair of seeds is clipped against every other seed, so the cost grows with the cube
        // of the seed count.
        List<Edge> edges = [];
        for (int a = 0; a < seeds.Length; a++)
            for (int b = a + 1; b < seeds.Length; b++)
            {
                V2 pa = seeds[a];
                V2 diff = seeds[b] - pa;
                double len = diff.Length;
                if (len < 1e-9) continue;
                // Points on the bisector are mid + side·t. Because side is a unit vector, t
                // measures distance along the edge.
                V2 mid = pa + diff * 0.5, side = new(-diff.Y / len, diff.X / len);
                double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity;
                // Narrows [t0, t1] to the part of the line inside one coordinate range. A line
                // parallel to that axis and outside the range empties the interval.
                void Slab(double point, double dir, double lo, double hi)
                {
                    if (Math.Abs(dir) < 1e-12) { if (point < lo || point > hi) t1 = t0; return; }
                    double s = (lo - point) / dir, t = (hi - point) / dir;
                    if (s > t) (s, t) = (t, s);
                    t0 = Math.Max(t0, s);
                    t1 = Math.Min(t1, t);
                }
                Slab(mid.X, side.X, -24, w + 24);
                Slab(mid.Y, side.Y, -24, h + 24);
                // A point stays closer to a than to c when proj·t ≤ bound. A positive proj gives
                // an upper bound and a negative one a lower bound, since dividing by a negative
                // number flips the inequality. The loop ends early once the interval is empty.
                for (int c = 0; c < seeds.Length && t0 < t1; c++)
                {
                    if (c == a || c == b) continue;
                    V2 other = seeds[c] - pa;
                    double proj = 2 * side.Dot(other);
                    double bound = seeds[c].LengthSq - pa.LengthSq - 2 * mid.Dot(other);
                    if (Math.Abs(proj) < 1e-12) { if (bound < 0) t1 = t0; }
                    else if (proj > 0) t1 = Math.Min(t1, bound / proj);
                    else t0 = Math.Max(t0, bound / proj);
                }
                // Segments shorter than 1e-6 are dropped.
                if (t1 - t0 > 1e-6) edges.Add(new(a, b, mid + side * t0, mid + side * t1));
            }
        return edges;
    }

    /// <summary>
    /// A is always the lower seed index.
    /// </summary>
    private readonly record struct Edge(int A, int B, V2 P0, V2 P1);

    /// A water channel along a border between two island groups; a tile is cut when it
    /// lies within half the gap of the border segment.
    private readonly struct River
    {
        private readonly V2 _p0, _d;
        private readonly double _lenSq, _half, _minX, _maxX, _minY, _maxY;

        public River(V2 p0, V2 p1, double half)
        {
            _p0 = p0;
            _d = p1 - p0;
            // The floor prevents division by zero when the two endpoints coincide.
            _lenSq = Math.Max(_d.LengthSq, 1e-12);
            _half = half;
            // The box is widened by the half-width so the quick rejection never drops a tile that
            // is actually near the segment.
            _minX = Math.Min(p0.X, p1.X) - half;
            _maxX = Math.Max(p0.X, p1.X) + half;
            _minY = Math.Min(p0.Y, p1.Y) - half;
            _maxY = Math.Max(p0.Y, p1.Y) + half;
        }

        /// Distance from the point to the segment, after a bounding-box early out.
        public bool Near(V2 p)
        {
            if (p.X < _minX || p.X > _maxX || p.Y < _minY || p.Y > _maxY) return false;
            // Clamping to [0, 1] measures distance to the nearest point of the segment, endpoints
            // included, so the channel has round ends.
            double t = Math.Clamp((p - _p0).Dot(_d) / _lenSq, 0, 1);
            return (p - (_p0 + _d * t)).LengthSq < _half * _half;
        }
    }
}
