namespace Seldera.Sim.Ai;

/// <summary>
/// Grids the map into Step-by-Step squares and keeps parallel arrays indexed by row * _cols + col.
/// These hold the distance past foe influence, the buildable share, the threat weight, our existing
/// DPS and the enemy anti-air flag.
/// </summary>
public sealed class GroundMap {
    public const int Step = 2;
    const double CellArea = Step * Step;
    const double StrayPellet = 0.25;     // share of a volley that clips any defender at the target

    readonly World _w;
    readonly int _cols, _rows;
    readonly double[] _edge;            // land and unclaimed: distance past the nearest influence; +inf where neither
    readonly double[] _buildable;
    readonly double[] _weight;
    readonly double[] _cover;           // our DPS that already reaches this cell
    readonly bool[] _enemyAir;          // enemy AA covers this cell

    readonly double _fade;
    readonly double _launcherVsAntiAir;
    readonly List<UnitDef> _answers;
    readonly int _enemyTeam, _myTeam;

    public double DenyDps { get; }
    /// Longest reach among the defenders the opponent already won with.
    public double ReachGround { get; }
    public double ReachAir { get; }
    /// What a fresh answer there brings.
    public double TypicalGround { get; }
    public double TypicalAir { get; }

    /// <summary>
    /// Both caches are keyed by half-tile position, size and air cover, and are never cleared, so
    /// results reflect the world as it was when this map was built.
    /// </summary>
    readonly Dictionary<(int, int, int, bool), double> _exposure = new();
    readonly Dictionary<(int, int, int, bool), string> _exposedBy = new();

    public GroundMap(World w, Player me, AiConfig cfg, ThreatField ours,
                     Func<Structure, double> value, IReadOnlyList<(V2 At, double Cover)> enemyAntiAir) {
        _w = w; var data = w.Data; var map = w.Map;
        _fade = cfg.Candidates.GroundFadeTiles;
        // Squares farther than this from foe influence get no threat weight and no cover, so they
        // keep a weight of 0.
        double far = System.Math.Max(_fade, cfg.Candidates.BeaconContestTiles);
        _launcherVsAntiAir = cfg.Utility.LauncherVsAntiAir;
        // Rounds up so a partial strip on the right or bottom edge still gets a square: a width of
        // 65 gives (65 + 1) / 2 = 33 columns.
        _cols = (map.Width + Step - 1) / Step; _rows = (map.Height + Step - 1) / Step;
        int n = _cols * _rows;
        _edge = new double[n]; _buildable = new double[n]; _weight = new double[n];
        _cover = new double[n]; _enemyAir = new bool[n];

        // Only ANOTHER player's influence makes an island count as won. Counting the
        // seat's own buildings would swallow its home islands and leave it nowhere to build.
        var foes = w.Players.Where(e => e.Team != me.Team && !e.Eliminated).ToList();
        // With no completed live source of another team, every square is marked won below and the
        // whole map scores nothing.
        var sources = w.Structures.Where(s => !s.Dead && s.Completed && s.Team != me.Team
                      && Influence.SourceType(s) != null)
                    .Select(s => (At: s.Center, Reach: data.Tiles(s.Def.InfluenceRange))).ToList();

        // The cost of losing an answer depends on what the gun can do. A change of Mode
        // changes closing rate and radius, not just range, so the sweep keeps each
        // mode's own member — and `answers` is every member the opponent can still
        // build, not a sample.
        var troops = data.UnitList.Where(u => u.Weapon != null
                      && u.Category != UnitCategory.Infrastructure
                      && u.Category != UnitCategory.Core
                      && foes.Any(e => Placement.IsAvailable(w, e, u))).ToList();
        var ground = troops.Where(u => u.Weapon.Mode != WeaponMode.Launcher).ToList();
        var cheap  = data.UnitList.Where(u => u.Category == UnitCategory.Common
                     && u.Weapon is { } wd && wd.Mode != WeaponMode.Launcher)
                   .OrderBy(u => u.Cost).FirstOrDefault();
        // Falls back to the cheapest Common non-launcher when the opponent has no ground answer
        // available.
        var defence = ground.OrderBy(u => u.Cost).FirstOrDefault() ?? cheap;
        // Hit points of that defender over the reaction time, with at least one second: 300 HP and
        // 5 s give 60. The 1e-6 floor keeps Deny from dividing by zero.
        DenyDps = defence != null
                ? System.Math.Max(1e-6, data.MaxHp(defence) / System.Math.Max(1, cfg.Utility.ReactionSeconds)) : 10;
        ReachGround = ground.Select(u => data.Tiles(u.Weapon.Range)).DefaultIfEmpty(0).Max();
        ReachAir    = troops.Where(u => u.Weapon.Mode == WeaponMode.Launcher)
                          .Select(u => data.Tiles(u.Weapon.Range)).DefaultIfEmpty(0).Max();
        // For an even count this takes the upper middle value: [4, 6, 8, 10] gives 8. An empty
        // list gives 0.
        double Median(IEnumerable<double> xs) { var v = xs.OrderBy(tiles => tiles).ToList(); return v.Count > 0 ? v[v.Count / 2] : 0; }
        double threatReach = Median((ground.Count > 0 ? ground
                                     : cheap != null ? new List<UnitDef> { cheap } : new List<UnitDef>())
                                    .Select(u => data.Tiles(u.Weapon.Range)));
        // Unlike threatReach this has no fallback, so it is 0 when the opponent has no ground
        // answers.
        TypicalGround = Median(ground.Select(u => data.Tiles(u.Weapon.Range)));
        TypicalAir    = Median(troops.Where(u => u.Weapon.Mode == WeaponMode.Launcher)
                                     .Select(u => data.Tiles(u.Weapon.Range)));
        // Try the longest reach first, so the sweeps can stop at the first match.
        _answers = [.. troops.OrderByDescending(u => u.Weapon.Range)];
        // Only the first live foe's team is kept; it is -1 when there are no foes.
        _myTeam = me.Team; _enemyTeam = foes.Count > 0 ? foes[0].Team : -1;

        // Ownership by connected component: a flooded valley belongs to its holder even
        // though nobody stands on the cell.
        var controllers = w.IslandControllers();

        // A building of ours is only at stake if it has a price. Built once — asking
        // `value` per square re-measured the whole map for every cell of every status.
        var targets = w.Structures
            .Where(s => !s.Dead && s.Team == me.Team)
            .Select(s => (S: s, Value: value(s))).Where(x => x.Value > 0).ToList();

        for (int row = 0; row < _rows; row++)
        for (int c = 0; c < _cols; c++) {
            int i = row * _cols + c;
            V2 at = Center(c, row);
            // The last centre can lie one tile past an odd-sized map (col 32 of width 65 sits at
            // 65), so it is clamped back inside.
            int x = System.Math.Min(map.Width - 1, (int)at.X), y = System.Math.Min(map.Height - 1, (int)at.Y);
            int idx = map.Index(x, y);
            // Anything there means no. Asking `WeaponNodeAt(idx)` was true for any tower
            // structure, so a plain build site on a node square — towers cover several
            // squares — read as permanent ground and the whole map went empty.
            if (sources.Count == 0 || !map.IsLand(x, y) || w.Occupancy[idx] != 0 || w.NodeAt[idx] != 0
                || controllers.TryGetValue(map.Island(x, y), out var who)
                   && who.Count > 0 && who.All(p => w.AreAllies(p, me.Id))) {
                // An infinite edge leaves buildable and weight at 0 and keeps the cover pass off
                // this square.
                _edge[i] = double.PositiveInfinity; continue;   // already won — not a target
            }
            double edge = double.PositiveInfinity;
            // Negative inside a source's reach: 3 tiles from a source reaching 5 gives -2.
            foreach (var (pos, reach) in sources) edge = System.Math.Min(edge, V2.Distance(pos, at) - reach);
            _edge[i] = edge;
            _buildable[i] = Share(edge, _fade);
            // Since far is at least fade, a skipped square already has a buildable share of 0.
            if (edge > far) continue;           // a square that fades to nothing inside `far`
            // What losing this ground would cost, split by what could still be built there
            // now. Nothing past the beacon band counts — that demand is a ring, not here,
            // and counting it lets beacon churn stand for fighting for ground.
            double threat = 0;
            if (threatReach > 0) foreach (var (s, worth) in targets) {
                if (s.Rect.DistanceTo(at) <= threatReach) threat += worth;
            }
            // Sums the value of our priced buildings within threatReach, so the weight runs from 1
            // to 1 + GroundThreat. A value of 50 against a flux of 100 with GroundThreat 2 gives 1
            // + 2 * 0.5 = 2.
            _weight[i] = 1 + cfg.Candidates.GroundThreat * System.Math.Min(1, threat / System.Math.Max(1, cfg.Candidates.GroundThreatFlux));
            foreach (var (p, cov) in enemyAntiAir) if (V2.Distance(p, at) <= cov) { _enemyAir[i] = true; break; }
        }

        // Ours, rounded up so a gun never counts a square it cannot touch.
        foreach (var g in ours.Guns) ForCells(g.Center, g.Range + Step,
            i => { if (_edge[i] <= far && Covers(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, i))
                       _cover[i] += g.Dps * (g.Aerial && _enemyAir[i] ? _launcherVsAntiAir : 1); });
    }

    /// <summary>
    /// 1 inside influence, falling linearly to 0 at fade: with fade 4, an edge of 1 gives 0.75.
    /// </summary>
    static double Share(double edge, double fade) =>
        edge <= 0 ? 1 : fade <= 0 ? 0 : System.Math.Max(0, 1 - edge / fade);

    /// Share of attacks still reaching a defender showing this much damage.
    public double Deny(double dps) => 1 - System.Math.Exp(-dps / DenyDps);

    /// <summary>
    /// The offset of 1 is half of Step; it has to change if Step does.
    /// </summary>
    V2 Center(int c, int r) => new(c * Step + 1, r * Step + 1);
    RectD CellRect(int i) => new((i % _cols) * Step, (i / _cols) * Step,
                                 (i % _cols) * Step + Step, (i / _cols) * Step + Step);

    /// Visits the index of every cell whose centre lies within `reach` of `at`.
    void ForCells(V2 at, double reach, System.Action<int> f) {
        // Visits the whole bounding box, corners included, so callers test the real distance or
        // geometry themselves.
        int c0 = System.Math.Max(0, (int)((at.X - reach) / Step)), c1 = System.Math.Min(_cols - 1, (int)((at.X + reach) / Step));
        int r0 = System.Math.Max(0, (int)((at.Y - reach) / Step)), r1 = System.Math.Min(_rows - 1, (int)((at.Y + reach) / Step));
        for (int r = r0; r <= r1; r++) for (int c = c0; c <= c1; c++) f(r * _cols + c);
    }

    bool Covers(V2 at, Facing facing, WeaponDef wd, double range, double minRange, int i) =>
        WeaponGeometry.Test(at, facing, wd, range, minRange, CellRect(i), out _) is not null;

    /// What the square is worth, how much the opponent stands to lose there, and the
    /// weapon cover already on it.
    public (double Buildable, double Weight, double Cover) At(V2 p) {
        // Points off the map clamp to the nearest edge square.
        int c = System.Math.Clamp((int)(p.X / Step), 0, _cols - 1);
        int i = System.Math.Clamp((int)(p.Y / Step), 0, _rows - 1) * _cols + c;
        return (_buildable[i], _weight[i], _cover[i]);
    }

    /// What `dps` adds against the opponent, weighted. What it cost us is a separate
    /// constant, so the two carry the same meaning wherever they appear.
    public double Worth(V2 at, Facing facing, WeaponDef wd, double range, double minRange, double dps, bool aerial) {
        double v = 0;
        // The extra Step lets squares that are only partly in range reach the geometry test.
        ForCells(at, range + Step, i => {
            if (_buildable[i] <= 0 || !Covers(at, facing, wd, range, minRange, i)) return;
            double add = dps * (aerial && _enemyAir[i] ? _launcherVsAntiAir : 1); // that AA is flyable over
            // The marginal gain shrinks as cover grows. With DenyDps 60, adding 60 to bare ground
            // gives about 0.632, but adding it on top of 60 gives 0.865 - 0.632 = 0.233, each
            // times an area of 4.
            v += _buildable[i] * _weight[i] * (Deny(_cover[i] + add) - Deny(_cover[i])) * CellArea;
        });
        return v;
    }

    /// Share of the opponent's attacks a body on the square could still be answered from.
    /// `reaches` is its own test, so dead corners don't count as reachable.
    public double Counterable(V2 at, double size, Func<RectD, bool> reaches, bool airCovered) {
        double range = System.Math.Max(TypicalGround, airCovered ? 0 : TypicalAir) + size * 0.5;
        if (range <= 0) return 0;
        double best = 0;
        ForCells(at, range, i => {
            // Squares they already own are theirs to defend, not vulnerabilities here.
            if (_edge[i] > 0) return;
            double e = 1 - Deny(_cover[i]);
            // Rejects cheaply before the rectangle distance and the caller's test.
            if (e <= best) return;
            var rect = CellRect(i);
            if (rect.DistanceTo(at) > range || reaches != null && reaches(rect)) return;
            best = e;
        });
        return best;
    }

    /// Share of attacks the body at this square stands to lose, when we win our ground.
    /// The best square they put down — the terrain is offered, re-measured cost is not.
    public double LauncherExposure(V2 at, int size, bool airCovered) {
        // Position times Step, rounded, gives half-tile resolution: an X of 10.3 keys as 21.
        var key = ((int)System.Math.Round(at.X * Step), (int)System.Math.Round(at.Y * Step), size, airCovered);
        if (_exposure.TryGetValue(key, out var hit)) return hit;

        var data = _w.Data;
        var rect = new RectD(at.X - size * 0.5, at.Y - size * 0.5, at.X + size * 0.5, at.Y + size * 0.5);
        double reachAll = _answers.Select(u => data.Tiles(u.Weapon.Range)).DefaultIfEmpty(0).Max() + size;
        // Twice the longest answer reach pre-filters which of our buildings could stand between
        // shooter and target.
        var ours = _w.Structures.Where(s => !s.Dead && s.Team == _myTeam && s.Rect.DistanceTo(at) <= 2 * reachAll).ToList();
        double best = 0; string by = "nothing";
        foreach (var u in _answers) {
            var wd = u.Weapon;
            double range = data.Tiles(wd.Range), min = data.Tiles(wd.MinRange);
            bool flyers = wd.Mode == WeaponMode.Launcher;
            // Flyers shooting into our anti-air are capped at the launcher share; everything else
            // can reach 1.
            double most = flyers && airCovered ? _launcherVsAntiAir : 1;
            // This answer cannot beat the best found so far, so its sweep is skipped.
            if (most <= best) continue;
            ForCells(at, range + size * 0.5 + Step, i => {
                if (_edge[i] > 0) return;                       // already theirs to defend
                double open = 1 - Deny(_cover[i]);
                if (open * most <= best) return;
                var from = CellRect(i); var p = from.Center;
                // A non-rotatable unit is tested as facing north.
                var facing = u.Rotatable ? CandidateGenerator.Toward(p, at) : Facing.North;
                if (WeaponGeometry.Test(p, facing, wd, range, min, rect, out _) is not { } d) return;
                var reach = most;   // flyers clear anything in the way, so only cover caps them
                // A run of pierces is one beam over the whole run, so cover whose body
                // has no square still blocks the man behind it. For every other mode the
                // wall has to touch the shooter or the edge the shots come off — the
                // edge rule, which the damage model uses too, not `RectD.DistanceTo == 0`
                // (that put the unit inside the wall, where nothing ever reports blocked).
                if (!flyers && wd.Mode != WeaponMode.Pierce) {
                    // Our building only blocks when the shot reaches it before the target (t < d).
                    bool blocked = ours.Any(s => WeaponGeometry.Test(p, facing, wd, range, min, s.Rect, out _) is { } t && t < d);
                    blocked |= (ShotModel.ShotDir(p, facing, wd, range, min, rect) is { } ray
                        && ShotModel.Blocked(_w, _enemyTeam, p, ray, wd, rect));
                    // A blocked volley keeps a quarter of its pellets and a split keeps its split
                    // fraction: an open share of 0.8 under a blocked volley scores 0.2.
                    if (blocked) reach = wd.Mode == WeaponMode.Volley ? StrayPellet
                                       : wd.Mode == WeaponMode.Split ? wd.SplitFraction : 0;
                }
                double share = open * reach;
                if (share > best) { best = share; by = $"{u.Id} at ({p.X:0},{p.Y:0})"; }
            });
            // Answers come longest-reach first, so stopping here keeps the longest reach that
            // scores 1.
            if (best >= 1) break;       // fully exposed; no other answer can score higher
        }
        _exposedBy[key] = by;
        return _exposure[key] = best;
    }

    /// What `LauncherExposure` measured for this size, so `--explain` doesn't do it twice.
    public string ExposedBy(V2 at, int size, bool airCovered) {
        LauncherExposure(at, size, airCovered);
        // This key must match LauncherExposure's exactly; the call above guarantees the entry
        // exists.
        return _exposedBy[((int)System.Math.Round(at.X * Step), (int)System.Math.Round(at.Y * Step), size, airCovered)];
    }
}
