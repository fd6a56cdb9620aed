namespace Seldera.Sim.Ai;

/// <summary>
/// The legal options of one player this tick, graded from the world: what each would hit, hold,
/// open or keep off our things within the horizon, the fire it would stand in, and its price.
/// Values are Flux; the personality's worths (cores, crystals) are already in them, its weights
/// per kind are not.
/// </summary>
public static class CandidateGenerator
{
    /// <summary>Facing of a rotatable unit at <paramref name="from"/> aiming at <paramref name="to"/>: the dominant axis wins, ties go east-west.</summary>
    public static Facing Toward(V2 from, V2 to)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y;
        return Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? Facing.East : Facing.West) : (dy > 0 ? Facing.South : Facing.North);
    }

    public static List<Candidate> Generate(World w, int playerId, AiConfig cfg) => Generate(w, playerId, cfg, new Personality());

    public static List<Candidate> Generate(World w, int playerId, AiConfig cfg, Personality p)
    {
        var me = w.PlayerById(playerId);
        var list = new List<Candidate>();
        if (me.Eliminated || w.GameOver) return list;
        Tech(w, me, list);
        var g = new Grader(w, me, cfg, p);
        var placed = new List<Candidate>();
        foreach (var def in w.Data.UnitList.Where(u => Placement.IsAvailable(w, me, u)))
        {
            using var phase = AiProfile.Phase("generate." + def.Role);
            var found = def.Role switch
            {
                InfraRole.Nodejack => g.Nodejacks(def),
                InfraRole.Relay or InfraRole.Beacon => g.Rings(def),
                _ when def.Category == UnitCategory.Infrastructure => [],
                _ when def.IsTower => g.Towers(def),
                _ when def.Weapon != null => g.Guns(def),
                _ => [],
            };
            // The best few per unit, then the best few per kind, by their unweighted worth.
            placed.AddRange(found.OrderByDescending(Worth).Take(cfg.Candidates.MaxPerUnit));
        }
        foreach (var kind in placed.GroupBy(c => c.Kind))
            list.AddRange(kind.OrderByDescending(Worth).Take(cfg.Candidates.MaxPerKind));
        return list;
    }

    static double Worth(Candidate c) => c.TargetValue + c.OpenValue + c.OpenCoreValue + c.Menace + c.Benefit + c.Ground + c.Opens + c.TowardCore;

    /// <summary>Choosing an element, and filling empty common and element slots (free).</summary>
    static void Tech(World w, Player me, List<Candidate> list)
    {
        foreach (var e in Enum.GetValues<Element>())
            if (TechRules.QuoteChooseElement(w, me, e).Allowed)
                list.Add(new Candidate(CandidateKind.Tech, new ChooseElementCommand(me.Id, e), 0) { UnitId = e.ToString() });
        var tc = w.Data.Balance.Tech;
        for (int i = 0; i < Math.Min(tc.CommonSlots, TechState.MaxCommonSlots); i++)
            if (me.Tech.CommonSlots[i] == null)
                foreach (var u in w.Data.UnitList.Where(u => TechRules.QuoteSetCommonSlot(w, me, i, u.Id).Allowed))
                    list.Add(new Candidate(CandidateKind.Tech, new SetCommonSlotCommand(me.Id, i, u.Id), 0) { UnitId = u.Id });
        foreach (var et in me.Tech.Elements)
            for (int i = 0; i < et.SlotCount(tc); i++)
                if (et.Slots[i] == null)
                    foreach (var u in w.Data.UnitList.Where(u => TechRules.QuoteSetElementSlot(w, me, et.Element, i, u.Id).Allowed))
                        list.Add(new Candidate(CandidateKind.Tech, new SetElementSlotCommand(me.Id, et.Element, i, u.Id), 0) { UnitId = u.Id });
    }

    /// <summary>What one decision knows about the world, measured once.</summary>
    sealed class Grader
    {
        readonly World _w;
        readonly GameData _data;
        readonly Player _me;
        readonly AiConfig _cfg;
        readonly Placement.Board _board;
        readonly ThreatField _threat;
        readonly double _horizon, _coreWorth, _ownCoreWorth, _stake;
        readonly List<Structure> _mine, _foes;
        readonly List<(V2 At, double Reach)> _ours, _theirs;
        readonly List<Structure> _enemyCores;
        readonly Dictionary<int, ThreatField.Gun> _guns;
        readonly Dictionary<int, (double Value, List<Structure> Hits)> _menace = new();
        List<ResourceNode>? _free;
        bool[]? _reach;
        AirDefense? _air;
        GroundMap? _ground;

        public Grader(World w, Player me, AiConfig cfg, Personality p)
        {
            _w = w; _data = w.Data; _me = me; _cfg = cfg;
            _board = new Placement.Board(w, me.Id);
            _threat = new ThreatField(w, me.Team, cfg.Candidates.LauncherDuty);
            _guns = _threat.Guns.ToDictionary(g => g.Id);
            _horizon = cfg.Utility.HorizonSeconds;
            _coreWorth = cfg.Evaluation.CoreHp * p.CoreHunger;
            _ownCoreWorth = (cfg.Candidates.OwnCoreValue > 0 ? cfg.Candidates.OwnCoreValue : cfg.Evaluation.CoreHp) * p.CoreDefense;
            _stake = p.NodeStake ?? cfg.Candidates.NodeStake;
            var live = w.Structures.Where(s => !s.Dead).ToList();
            _mine = live.Where(s => s.Owner == me.Id).ToList();
            _foes = live.Where(s => s.Team != me.Team && !Combat.IsCollateralObjective(w, s)).ToList();
            _enemyCores = _foes.Where(s => s.Def.Category == UnitCategory.Core).ToList();
            // Ours counts sources still being built, so a Relay under way isn't bought twice.
            _ours = _mine.Where(s => Influence.SourceType(s) != null).Select(s => (s.Center, _data.Tiles(s.Def.InfluenceRange))).ToList();
            _theirs = _foes.Where(s => s.Completed && Influence.SourceType(s) != null).Select(s => (s.Center, _data.Tiles(s.Def.InfluenceRange))).ToList();
        }

        /// <summary>A legal spot, with what every kind shares: price, build time, distances, the fire on it.</summary>
        Candidate? Spot(CandidateKind kind, UnitDef def, int x, int y, Facing facing)
        {
            if (!Placement.LegalIgnoringFlux(_w, _me.Id, def, x, y, _board)) return null;
            double cost = _data.CostOf(def);
            var rect = new RectD(x, y, x + def.Footprint, y + def.Footprint);
            var core = _w.GetStructure(_me.CoreId);
            var foe = _enemyCores.MinBy(c => V2.Distance(c.Center, rect.Center));
            return new Candidate(kind, new PlaceCommand(_me.Id, def.Id, x, y, def.Rotatable ? facing : Facing.North), cost)
            {
                Affordable = _me.Flux >= cost,
                UnitId = def.Id,
                Center = rect.Center,
                Threat = _threat.DpsOn(rect, def.ImmuneToAerial),
                BuildSeconds = Placement.BuildTime(_w, _me, def, x, y) + (def.Weapon != null ? _data.SpinUp(def) : 0),
                DistToOwnCore = core == null ? 0 : V2.Distance(core.Center, rect.Center),
                DistToEnemyCore = foe == null ? 0 : V2.Distance(foe.Center, rect.Center),
            };
        }

        /// <summary>The spot whose footprint is centred on <paramref name="center"/>'s tile, unless already seen.</summary>
        Candidate? Spot(CandidateKind kind, UnitDef def, V2 center, Facing facing, HashSet<(int, int, Facing)> seen)
        {
            var (x, y) = Placement.TopLeftFromCenterTile((int)Math.Floor(center.X), (int)Math.Floor(center.Y), def.Footprint);
            return seen.Add((x, y, def.Rotatable ? facing : Facing.North)) ? Spot(kind, def, x, y, facing) : null;
        }

        /// <summary>Seconds the spot stays useful after it stands: until the fire on it brings it
        /// down, or (inside enemy influence) until it is countered, within the horizon.</summary>
        double Window(UnitDef def, Candidate c)
        {
            double life = c.Threat > 0 ? _data.MaxHp(def) / c.Threat : double.PositiveInfinity;
            if (_theirs.Any(s => V2.Distance(s.At, c.Center) <= s.Reach))
            {
                double react = _cfg.Utility.ReactionSeconds;
                life = _cfg.Utility.LifeHazards ? 1 / (1 / life + 1 / react) : Math.Min(life, react);
            }
            return Math.Max(0, Math.Min(life, _horizon - c.BuildSeconds));
        }

        double Yield(ResourceNode n, double seconds)
        {
            var eco = _data.Balance.Economy;
            return Math.Min(n.Amount, eco.NodejackYieldPerPulse * seconds / eco.PulseSeconds);
        }

        /// <summary>Whether the tile under <paramref name="p"/> is in our reach, from a grid made on first use.</summary>
        bool Covered(V2 p)
        {
            var map = _w.Map;
            if (_reach == null)
            {
                _reach = new bool[map.Width * map.Height];
                foreach (var (at, r) in _ours)
                    for (int y = Math.Max(0, (int)(at.Y - r)); y <= Math.Min(map.Height - 1, (int)(at.Y + r)); y++)
                        for (int x = Math.Max(0, (int)(at.X - r)); x <= Math.Min(map.Width - 1, (int)(at.X + r)); x++)
                            if (V2.Distance(at, new V2(x + 0.5, y + 0.5)) <= r) _reach[map.Index(x, y)] = true;
            }
            return map.InBounds((int)p.X, (int)p.Y) && _reach[map.Index((int)p.X, (int)p.Y)];
        }

        List<ResourceNode> FreeNodes() => _free ??= _w.Nodes.Where(n => !n.Removed && (n.NodejackId == 0 || _w.GetStructure(n.NodejackId) == null)).ToList();

        public List<Candidate> Nodejacks(UnitDef def)
        {
            var found = new List<Candidate>();
            foreach (var n in FreeNodes())
                if (Spot(CandidateKind.Nodejack, def, n.X, n.Y, Facing.North) is { } c)
                    found.Add(c with { Benefit = Yield(n, Window(def, c)), TargetValue = n.Amount, Targets = [n.Id], TargetCount = 1 });
            return found;
        }

        /// <summary>Relays and Beacons: spots on rings inside each of our influence sources.</summary>
        public List<Candidate> Rings(UnitDef def)
        {
            var found = new List<Candidate>();
            var seen = new HashSet<(int, int, Facing)>();
            var kind = def.Role == InfraRole.Relay ? CandidateKind.Relay : CandidateKind.Beacon;
            foreach (var (at, reach) in _ours)
                foreach (var p in Ring(at, reach * 0.9, 3).Concat(Ring(at, reach * 0.6, 3)))
                    if (Spot(kind, def, p, Facing.North, seen) is { } c && (kind == CandidateKind.Relay ? Relay(def, c) : Beacon(c)) is { } graded)
                        found.Add(graded);
            return found;
        }

        /// <summary>Centres of land tiles in our reach lying between <paramref name="inner"/> and <paramref name="outer"/> of <paramref name="rect"/>.</summary>
        IEnumerable<V2> Band(RectD rect, double outer, double inner)
        {
            var map = _w.Map;
            for (int y = Math.Max(0, (int)(rect.Y0 - outer)); y <= Math.Min(map.Height - 1, (int)(rect.Y1 + outer)); y++)
                for (int x = Math.Max(0, (int)(rect.X0 - outer)); x <= Math.Min(map.Width - 1, (int)(rect.X1 + outer)); x++)
                {
                    var p = new V2(x + 0.5, y + 0.5);
                    double d = rect.DistanceTo(p);
                    if (d <= outer && d > inner && map.IsLand(x, y) && Covered(p)) yield return p;
                }
        }

        /// <summary>Points round a circle, at least Angles of them and no more than <paramref name="spacing"/> tiles apart.</summary>
        IEnumerable<V2> Ring(V2 center, double radius, double spacing)
        {
            int n = Math.Max(_cfg.Candidates.Angles, (int)Math.Ceiling(2 * Math.PI * radius / spacing));
            for (int a = 0; a < n; a++) yield return center + new V2(1, 0).Rotated(360.0 * a / n) * radius;
        }

        /// <summary>Land it newly covers, tiles it brings our reach toward the nearest enemy Core,
        /// and the free crystals it newly reaches, for as long as it stands.</summary>
        Candidate? Relay(UnitDef def, Candidate c)
        {
            double reach = _data.Tiles(def.InfluenceRange), opens = 0;
            var map = _w.Map;
            for (double y = Math.Floor(c.Center.Y - reach); y <= c.Center.Y + reach; y += 3)
                for (double x = Math.Floor(c.Center.X - reach); x <= c.Center.X + reach; x += 3)
                {
                    var t = new V2(x + 0.5, y + 0.5);
                    if (map.IsLand((int)x, (int)y) && V2.Distance(t, c.Center) <= reach && !Covered(t)) opens += 9;
                }
            double push = 0;
            if (_enemyCores.MinBy(e => V2.Distance(e.Center, c.Center)) is { } foe)
            {
                double gap = _ours.Min(s => V2.Distance(s.At, foe.Center) - s.Reach);
                push = Math.Max(0, gap - (V2.Distance(c.Center, foe.Center) - reach));
            }
            double window = Window(def, c);
            double crystals = FreeNodes().Where(n => V2.Distance(n.Center, c.Center) <= reach && !Covered(n.Center)).Sum(n => Yield(n, _horizon));
            double life = _horizon > 0 ? window / _horizon : 0;
            return c with { Opens = opens * life, TowardCore = push * life, Benefit = crystals * life };
        }

        /// <summary>The unclaimed island it would claim, counting land the enemy could reach.</summary>
        Candidate? Beacon(Candidate c)
        {
            int island = _w.Map.Island((int)c.Center.X, (int)c.Center.Y);
            if (island < 0 || _board.Controllers.ContainsKey(island)) return null;
            double edge = _theirs.Count == 0 ? double.PositiveInfinity : _theirs.Min(s => V2.Distance(s.At, c.Center) - s.Reach);
            double contest = _cfg.Candidates.BeaconContestTiles;
            double share = contest <= 0 ? 1 : Math.Clamp(1 - edge / contest, 0, 1);
            return c with { Opens = _w.Map.IslandSizes[island] * share };
        }

        /// <summary>An enemy gun's menace: what of ours it destroys within the horizon, nearest first.</summary>
        (double Value, List<Structure> Hits) Menace(ThreatField.Gun g)
        {
            if (_menace.TryGetValue(g.Id, out var known)) return known;
            var hits = _mine.Where(s => s.Rect.DistanceTo(g.Center) <= g.Range && _threat.Damages(g, s))
                .OrderBy(s => s.Rect.DistanceTo(g.Center)).ToList();
            return _menace[g.Id] = (Spend(hits, g.Dps * _horizon, OwnWorth), hits);
        }

        double OwnWorth(Structure s) => s.Def.Category == UnitCategory.Core ? _ownCoreWorth : Worth(s);

        /// <summary>A structure's price, and for a Nodejack the stake in its crystal.</summary>
        double Worth(Structure s) => _data.CostOf(s.Def) + (s.Def.Role == InfraRole.Nodejack && _w.GetNode(s.NodeId) is { } n ? _stake * n.Amount : 0);

        /// <summary>Damage spent on targets nearest first, as the guns pick them, in Flux of what it breaks.</summary>
        static double Spend(List<Structure> targets, double damage, Func<Structure, double> worth)
        {
            double value = 0;
            foreach (var s in targets)
            {
                if (damage <= 0) break;
                double take = Math.Min(damage, s.Hp);
                value += worth(s) * take / Math.Max(1e-9, s.MaxHp);
                damage -= take;
            }
            return value;
        }

        /// <summary>Combat units: spots around the enemy structures nearest our reach (and, for
        /// anti-air, around ours under enemy launchers), graded by what their fire breaks.</summary>
        public List<Candidate> Guns(UnitDef def)
        {
            var wd = def.Weapon!;
            double range = _data.Tiles(wd.Range);
            bool launcher = wd.Mode == WeaponMode.Launcher;
            // The enemy structures nearest our reach, and always their Cores (and, with a crystal stake, their Nodejacks).
            var near = _foes.Where(t => _ours.Any(s => V2.Distance(s.At, t.Center) <= s.Reach + range + t.Size)).ToList();
            var aims = near.OrderBy(t => _ours.Min(s => V2.Distance(s.At, t.Center))).Take(_cfg.Candidates.TargetsConsidered)
                .Union(near.Where(t => t.Def.Category == UnitCategory.Core || _stake > 0 && t.Def.Role == InfraRole.Nodejack)).ToList();
            if (wd.AntiAir)
                aims.AddRange(_threat.Guns.Where(g => g.Aerial).SelectMany(g => Menace(g).Hits).Distinct().Take(_cfg.Candidates.DefendConsidered));
            var found = new List<Candidate>();
            var seen = new HashSet<(int, int, Facing)>();
            // Bands of tiles from the edge of range inward, on land in our reach, until MaxPerUnit spots per aim are found.
            foreach (var aim in aims)
            {
                int kept = 0;
                for (double outer = range; outer > _data.Tiles(wd.MinRange) && outer > range - 9 && kept < _cfg.Candidates.MaxPerUnit; outer -= 3)
                    foreach (var at in Band(aim.Rect, outer, outer - 3))
                    {
                        if (kept >= _cfg.Candidates.MaxPerUnit || Spot(CandidateKind.Attack, def, at, Toward(at, aim.Center), seen) is not { } c) continue;
                        var cmd = (PlaceCommand)c.Command;
                        // Launchers keep their standoff from every enemy structure.
                        if (launcher && _foes.Any(t => t.Rect.DistanceTo(c.Center) < _cfg.Candidates.LauncherStandoff * range)) continue;
                        if (Fire(def, c, cmd.Facing) is { } graded) { found.Add(graded); kept++; }
                    }
            }
            return found;
        }

        /// <summary>The gun picks the nearest structure in its reach, blocked or not; what lies
        /// behind enemy towers counts as opened once the damage gets through them.</summary>
        Candidate? Fire(UnitDef def, Candidate c, Facing facing)
        {
            var wd = def.Weapon!;
            double range = _data.Tiles(wd.Range), min = _data.Tiles(wd.MinRange);
            bool launcher = wd.Mode == WeaponMode.Launcher;
            double window = Window(def, c);
            var reach = _foes.Where(t => t.Rect.DistanceTo(c.Center) <= range
                    && ShotModel.ShotDir(c.Center, facing, wd, range, min, t.Rect) is { } dir
                    && (launcher ? !t.Def.ImmuneToAerial : !ShotModel.Shielded(t, c.Center, dir)))
                .OrderBy(t => t.Rect.DistanceTo(c.Center)).ToList();
            var open = reach.Where(t => !ShotModel.Damages(_w, _me.Team, c.Center, facing, wd, range, min, t, plan: true)).ToHashSet();
            double dps = launcher ? AirDefense.LauncherDps(_data, wd, _cfg.Candidates.LauncherDuty) : _data.DamagePerSecond(wd.Dps);
            double damage = dps * window;
            if (launcher && reach.Count > 0)
            {
                // What still lands through enemy anti-air: along the flight, or a flat cut where it covers the target.
                var first = reach[0].Center;
                damage *= _cfg.Utility.LauncherFlight ? Air().Share(wd, c.Center, first)
                    : Air().Guns.Any(g => V2.Distance(g.Center, first) <= g.Range) ? _cfg.Utility.LauncherVsAntiAir : 1;
            }
            bool IsCore(Structure t) => t.Def.Category == UnitCategory.Core;
            double core = Spend(reach, damage, t => IsCore(t) ? _coreWorth : 0);
            double value = Spend(reach, damage, t => IsCore(t) || open.Contains(t) ? 0 : Worth(t));
            double opened = Spend(reach, damage, t => IsCore(t) || !open.Contains(t) ? 0 : Worth(t));
            double menace = Spend(reach, damage, t => _guns.TryGetValue(t.Id, out var g) ? _cfg.Candidates.MenaceShare * Menace(g).Value : 0);
            // Anti-air: the launchers whose flyers come within its air reach, at what their flyers break per hit point.
            double air = 0;
            if (wd.AntiAir)
                foreach (var g in _threat.Guns.Where(g => g.Aerial && V2.Distance(g.Center, c.Center) <= g.Range + _data.Tiles(wd.RangeVsAir)))
                    air += Math.Min(g.Dps, _data.DamagePerSecond(wd.DpsVsAir)) * window * Menace(g).Value / Math.Max(1e-9, g.Dps * _horizon);
            // Enemy ground its fire denies, for as long as it stands.
            double ground = 0;
            if (_cfg.Candidates.GroundValue > 0)
            {
                _ground ??= new GroundMap(_w, _me, _cfg, new ThreatField(_w, -1, _cfg.Candidates.LauncherDuty, _me.Team), OwnWorth,
                    Air().Guns.Select(g => (g.Center, g.Range)).ToList());
                ground = _cfg.Candidates.GroundValue * _ground.Worth(c.Center, facing, wd, range, min, dps, launcher) * window / Math.Max(1e-9, _horizon);
            }
            if (core + value + opened + menace + air + ground <= 0) return null;
            var hits = reach.Where(t => !open.Contains(t)).ToList();
            return c with
            {
                Kind = menace > 0 || air > 0 ? CandidateKind.Defend : CandidateKind.Attack,
                Targets = reach.Select(t => t.Id).ToList(), TargetCount = hits.Count,
                TargetValue = value, TargetHp = hits.Sum(t => t.Hp), HitsCore = hits.Any(IsCore),
                OpenValue = opened, OpenHp = open.Sum(t => t.Hp), OpenCoreValue = core, OpenCoreHp = reach.Where(IsCore).Sum(t => t.Hp),
                Menace = menace, Benefit = air, Ground = ground,
            };
        }

        AirDefense Air() => _air ??= new AirDefense(_w, s => s.Team != _me.Team, _horizon);

        /// <summary>Towers on the paths of enemy shots at our structures, graded by the damage they keep off.</summary>
        public List<Candidate> Towers(UnitDef def)
        {
            var found = new List<Candidate>();
            var seen = new HashSet<(int, int, Facing)>();
            var shots = _threat.Guns.Where(g => !g.Aerial && g.Weapon.Mode != WeaponMode.Pierce)
                .SelectMany(g => Menace(g).Hits.Select(s => (Gun: g, Target: s)))
                .OrderByDescending(x => OwnWorth(x.Target)).Take(_cfg.Candidates.DefendConsidered).ToList();
            foreach (var (g, s) in shots)
            {
                V2? ray = _cfg.Candidates.TowersOnShotPath ? ShotModel.ShotDir(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, s.Rect)
                    : (s.Center - g.Center).Normalized();
                if (ray is not { } dir) continue;
                double d = s.Rect.DistanceTo(g.Center);
                foreach (double along in new[] { d - def.Footprint * 0.5 - 0.5, d * 0.5 })
                {
                    var at = g.Center + dir * along;
                    if (Spot(CandidateKind.Tower, def, at, Toward(at, g.Center), seen) is not { } c) continue;
                    var cmd = (PlaceCommand)c.Command;
                    if (Shield(def, c, new RectD(cmd.X, cmd.Y, cmd.X + def.Footprint, cmd.Y + def.Footprint)) is { } graded) found.Add(graded);
                }
            }
            return found;
        }

        Candidate? Shield(UnitDef def, Candidate c, RectD rect)
        {
            double stopped = 0, worth = 0;
            foreach (var g in _threat.Guns.Where(g => !g.Aerial))
            {
                var hits = Menace(g).Hits;
                foreach (var s in hits.Where(s => ShotModel.TowerWouldStop(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, s, rect)))
                {
                    double dps = g.Dps / hits.Count;
                    stopped += dps;
                    worth += dps * OwnWorth(s) / Math.Max(1e-9, s.MaxHp);
                }
            }
            if (stopped <= 0) return null;
            double kept = Math.Min(_data.MaxHp(def), stopped * Math.Max(0, _horizon - c.BuildSeconds));
            return c with { Defends = kept, Benefit = kept * worth / stopped };
        }
    }
}
