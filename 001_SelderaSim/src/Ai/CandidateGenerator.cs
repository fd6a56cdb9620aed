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
        // A Relay is also worth RelayUnlockShare of the best attack only it makes placeable.
        if (cfg.Candidates.RelayUnlockShare > 0)
        {
            double Hit(Candidate c) => c.TargetValue + c.OpenValue + c.OpenCoreValue + c.Menace;
            var now = placed.Where(c => c.Kind is CandidateKind.Attack or CandidateKind.Defend && c.Targets.Count > 0)
                .GroupBy(c => c.Targets[0]).ToDictionary(t => t.Key, t => t.Max(Hit));
            var guns = w.Data.UnitList.Where(u => Placement.IsAvailable(w, me, u) && u.Weapon != null && !u.IsTower && u.Category != UnitCategory.Infrastructure).ToList();
            foreach (var r in placed.Where(c => c.Kind == CandidateKind.Relay).OrderByDescending(Worth).Take(cfg.Candidates.RelayUnlockRelays).ToList())
                if (g.GunsWith(r, w.Data.Units[r.UnitId!], guns, now.Keys.ToHashSet()).Where(c => c.Targets.Count > 0).MaxBy(c => Hit(c) - now.GetValueOrDefault(c.Targets[0])) is { } best
                    && Hit(best) - now.GetValueOrDefault(best.Targets[0]) is > 0 and var gain)
                    placed[placed.IndexOf(r)] = r with { Benefit = r.Benefit + cfg.Candidates.RelayUnlockShare * gain, Unlocks = [(r, [best])] };
        }
        foreach (var kind in placed.GroupBy(c => c.Kind))
            list.AddRange(kind.OrderByDescending(Worth).Take(cfg.Candidates.MaxPerKind));
        return list;
    }

    static double Worth(Candidate c) => c.TargetValue + c.OpenValue + c.OpenCoreValue + c.Menace + c.Benefit + c.Ground + c.Opens + c.TowardCore;

    /// <summary>A unit that fires along the ground: armed, not a launcher, not a tower, not infrastructure.</summary>
    static bool GroundGun(UnitDef u) => u.Weapon is { } wd && wd.Mode != WeaponMode.Launcher && !u.IsTower && u.Category != UnitCategory.Infrastructure;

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
        readonly Personality _p;
        Placement.Board _board;
        readonly ThreatField _threat;
        readonly double _horizon, _coreWorth, _ownCoreWorth, _stake;
        readonly List<Structure> _mine, _foes;
        List<(V2 At, double Reach)> _ours;
        readonly List<(V2 At, double Reach)> _theirs;
        readonly List<Structure> _enemyCores;
        readonly Dictionary<int, ThreatField.Gun> _guns;
        readonly Dictionary<int, (double Value, List<Structure> Hits)> _menace = new();
        readonly Dictionary<int, double> _held = new(), _hinders = new();
        readonly double _coreLeft;
        List<ResourceNode>? _free;
        ThreatField? _ourFire;
        List<ThreatField.Gun>? _attackers;
        IReadOnlySet<int>? _aimed;
        List<(Structure Target, int[] Steps, int From)>? _routes;
        sbyte[]? _safe;
        bool[]? _reach;
        AirDefense? _air;
        GroundMap? _ground;

        public Grader(World w, Player me, AiConfig cfg, Personality p)
        {
            _w = w; _data = w.Data; _me = me; _cfg = cfg; _p = p;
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
            // Seconds our Core has left under the guns that reach it.
            double onCore = w.GetStructure(me.CoreId) is { } core ? _threat.DpsOn(core) : 0;
            _coreLeft = onCore > 0 ? w.GetStructure(me.CoreId)!.Hp / onCore : double.PositiveInfinity;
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
        double Window(UnitDef def, Candidate c) => Math.Max(0, Math.Min(Life(def, c), _horizon - c.BuildSeconds));

        /// <summary>Seconds it stands once built, under the fire on it and the counter it meets.</summary>
        double Life(UnitDef def, Candidate c)
        {
            double life = c.Threat > 0 ? _data.MaxHp(def) / c.Threat : double.PositiveInfinity;
            // With counter safety, countered where the enemy could build in reach of it from outside its reach, on ground our fire leaves open.
            if (_cfg.Utility.CounterSafety ? Ground().Counterable(c.Center, def.Footprint, r => def.Weapon is { } wd
                    && WeaponGeometry.Test(c.Center, ((PlaceCommand)c.Command).Facing, wd, _data.Tiles(wd.Range), _data.Tiles(wd.MinRange), r, out _) is not null, false) > 0
                : _theirs.Any(s => V2.Distance(s.At, c.Center) <= s.Reach))
            {
                double react = _cfg.Utility.ReactionSeconds;
                life = _cfg.Utility.LifeHazards ? 1 / (1 / life + 1 / react) : Math.Min(life, react);
            }
            return life;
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
                    found.Add(c with { Benefit = Pays(n, Window(def, c)), TargetValue = n.Amount, Targets = [n.Id], TargetCount = 1 });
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

        /// <summary>LineSpots distances (0 = two) along each axis of <paramref name="rect"/> within range, each with a tile to either side, in our reach.</summary>
        IEnumerable<V2> Axes(RectD rect, double range, double min)
        {
            int n = _cfg.Candidates.LineSpots > 0 ? _cfg.Candidates.LineSpots : 2;
            foreach (var dir in new[] { new V2(1, 0), new V2(-1, 0), new V2(0, 1), new V2(0, -1) })
                for (int k = 0; k < n; k++)
                {
                    double half = Math.Abs(dir.X) * (rect.X1 - rect.X0) / 2 + Math.Abs(dir.Y) * (rect.Y1 - rect.Y0) / 2;
                    var at = rect.Center + dir * (half + range - (range - min) * k / n - 0.5);
                    for (int side = -1; side <= 1; side++)
                        if (at + new V2(dir.Y, dir.X) * side is var p && _w.Map.IsLand((int)p.X, (int)p.Y) && Covered(p)) yield return p;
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
            double reach = _data.Tiles(def.InfluenceRange), opens = 0, rescue = 0;
            var map = _w.Map;
            // The guns on our Core, for the land near them a Relay opens to our units.
            var onCore = _cfg.Candidates.RelayCoreDefense > 0 && _w.GetStructure(_me.CoreId) is { } core
                ? _threat.SourcesOn(core).ToDictionary(g => g.Id, g => _cfg.Candidates.RelayCoreDefense * Menace(g).Value) : [];
            for (double y = Math.Floor(c.Center.Y - reach); y <= c.Center.Y + reach; y += 3)
                for (double x = Math.Floor(c.Center.X - reach); x <= c.Center.X + reach; x += 3)
                {
                    var t = new V2(x + 0.5, y + 0.5);
                    if (!map.IsLand((int)x, (int)y) || V2.Distance(t, c.Center) > reach || Covered(t)) continue;
                    opens += 9;
                    foreach (var g in _threat.Guns.Where(g => onCore.ContainsKey(g.Id) && V2.Distance(g.Center, t) <= g.Range))
                    {
                        rescue += onCore[g.Id];
                        onCore.Remove(g.Id);
                    }
                }
            double push = 0;
            if (_enemyCores.MinBy(e => V2.Distance(e.Center, c.Center)) is { } foe)
            {
                double gap = _ours.Min(s => V2.Distance(s.At, foe.Center) - s.Reach);
                push = Math.Max(0, gap - (V2.Distance(c.Center, foe.Center) - reach));
            }
            // With useful life, only the time it stands once built counts.
            double window = _cfg.Utility.RelayUsefulLife ? Window(def, c) : Math.Min(Life(def, c), _horizon);
            double crystals = FreeNodes().Where(n => V2.Distance(n.Center, c.Center) <= reach && !Covered(n.Center)).Sum(n => Pays(n, _horizon));
            // A share of the free crystals one more Relay beyond it would reach.
            if (_cfg.Candidates.RelayChainShare > 0)
                crystals += _cfg.Candidates.RelayChainShare * FreeNodes().Where(n => V2.Distance(n.Center, c.Center) is var d && d > reach && d <= 2 * reach && !Covered(n.Center)).Sum(n => Pays(n, _horizon));
            double life = _horizon > 0 ? window / _horizon : 0;
            // A Relay that starts a route of up to 3 to a target is worth RelayRouteShare of it, split over the Relays it takes.
            double route = 0;
            if (_cfg.Candidates.RelayRouteShare > 0)
                foreach (var (t, steps, from) in Routes())
                    if (steps[map.Index((int)c.Center.X, (int)c.Center.Y)] is >= 0 and var at && at - reach < from
                        && 1 + (int)Math.Ceiling(Math.Max(0, at - reach) / (0.9 * reach)) is <= 3 and var relays)
                        route = Math.Max(route, _cfg.Candidates.RelayRouteShare * EnemyWorth(t) / relays);
            return c with { Opens = opens * life, TowardCore = push * life, Benefit = (crystals + rescue) * life + route, Route = route };
        }

        /// <summary>Enemy Nodejacks, Relays and Beacons we have no safe land to attack from, each with every land tile's steps over
        /// safe land to ground to attack it from (-1: no way), and the fewest steps from land in our reach.</summary>
        List<(Structure Target, int[] Steps, int From)> Routes()
        {
            if (_routes != null) return _routes;
            _routes = [];
            var map = _w.Map;
            double gun = _data.UnitList.Where(u => GroundGun(u) && Placement.IsAvailable(_w, _me, u)).Select(u => _data.Tiles(u.Weapon!.Range)).DefaultIfEmpty(0).Max();
            // Safe: land under no more enemy fire than RelayRouteThreat, measured on first visit.
            _safe ??= new sbyte[map.Width * map.Height];
            bool Safe(int x, int y) => map.IsLand(x, y) && (_safe[map.Index(x, y)] is var k && k != 0 ? k > 0
                : (_safe[map.Index(x, y)] = (sbyte)(_threat.DpsOn(new RectD(x, y, x + 1, y + 1)) <= _cfg.Candidates.RelayRouteThreat ? 1 : -1)) > 0);
            foreach (var t in _foes.Where(t => gun > 0 && t.Def.Role is InfraRole.Nodejack or InfraRole.Relay or InfraRole.Beacon))
            {
                var steps = new int[map.Width * map.Height];
                Array.Fill(steps, -1);
                var queue = new Queue<(int X, int Y)>();
                bool covered = false;
                for (int y = Math.Max(0, (int)(t.Rect.Y0 - gun)); y <= Math.Min(map.Height - 1, (int)(t.Rect.Y1 + gun)); y++)
                    for (int x = Math.Max(0, (int)(t.Rect.X0 - gun)); x <= Math.Min(map.Width - 1, (int)(t.Rect.X1 + gun)); x++)
                        if (t.Rect.DistanceTo(new V2(x + 0.5, y + 0.5)) <= gun && Safe(x, y))
                        {
                            covered |= Covered(new V2(x + 0.5, y + 0.5));
                            steps[map.Index(x, y)] = 0;
                            queue.Enqueue((x, y));
                        }
                if (covered || queue.Count == 0) continue;
                int from = int.MaxValue;
                while (queue.Count > 0)
                {
                    var (x, y) = queue.Dequeue();
                    int d = steps[map.Index(x, y)];
                    if (Covered(new V2(x + 0.5, y + 0.5))) from = Math.Min(from, d);
                    foreach (var (nx, ny) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                        if (Safe(nx, ny) && steps[map.Index(nx, ny)] < 0)
                        {
                            steps[map.Index(nx, ny)] = d + 1;
                            queue.Enqueue((nx, ny));
                        }
                }
                if (from < int.MaxValue) _routes.Add((t, steps, from));
            }
            return _routes;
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

        /// <summary>An enemy structure's worth; an enemy Relay also for the land only it holds.</summary>
        double EnemyWorth(Structure t)
        {
            double worth = Worth(t);
            if (t.Def.Role != InfraRole.Relay || _cfg.Candidates.RelayGroundValue <= 0 && _cfg.Candidates.RelayCoreGround <= 0) return worth;
            if (_held.TryGetValue(t.Id, out var held)) return worth + held;
            double reach = _data.Tiles(t.Def.InfluenceRange), only = 0, nearCore = 0;
            var core = _w.GetStructure(_me.CoreId);
            // Land near our Core: what the longest ground gun could shoot it from.
            double gun = _data.UnitList.Where(GroundGun).Select(u => _data.Tiles(u.Weapon!.Range)).DefaultIfEmpty(0).Max();
            for (double y = Math.Floor(t.Center.Y - reach); y <= t.Center.Y + reach; y++)
                for (double x = Math.Floor(t.Center.X - reach); x <= t.Center.X + reach; x++)
                {
                    var p = new V2(x + 0.5, y + 0.5);
                    if (!_w.Map.IsLand((int)x, (int)y) || V2.Distance(p, t.Center) > reach
                        || _theirs.Any(s => s.At != t.Center && V2.Distance(s.At, p) <= s.Reach)) continue;
                    only++;
                    if (core != null && core.Rect.DistanceTo(p) <= gun) nearCore++;
                }
            held = _p.RelayHunter * _cfg.Candidates.RelayGroundValue * only + _cfg.Candidates.RelayCoreGround * nearCore;
            return worth + (_held[t.Id] = held);
        }

        /// <summary>An enemy tower: TowerMenace of what our guns shooting it would deal elsewhere without it. Enemy anti-air:
        /// AntiAirMenace of what our flyers in its air reach fail to deliver because of it.</summary>
        double Hinders(Structure t)
        {
            if (_hinders.TryGetValue(t.Id, out var known)) return known;
            double v = 0;
            var fire = OurFire();
            if (t.Def.IsTower && _cfg.Candidates.TowerMenace > 0)
                foreach (var g in fire.Guns.Where(g => !g.Aerial && fire.Damages(g, t)))
                    v += _cfg.Candidates.TowerMenace * Delivers(g, t);
            if (t.Def.Weapon is { AntiAir: true } aa && _cfg.Candidates.AntiAirMenace > 0)
                foreach (var g in fire.Guns.Where(g => g.Aerial && V2.Distance(g.Center, t.Center) <= g.Range + _data.Tiles(aa.RangeVsAir)))
                    v += _cfg.Candidates.AntiAirMenace * Math.Min(1, _data.DamagePerSecond(aa.DpsVsAir) / Math.Max(1e-9, g.Dps)) * Delivers(g, null);
            return _hinders[t.Id] = v;
        }

        /// <summary>What one of our guns breaks within the horizon among the enemy structures in its reach other than <paramref name="not"/>.</summary>
        double Delivers(ThreatField.Gun g, Structure? not) =>
            Spend(_foes.Where(f => f != not && ShotModel.ShotDir(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, f.Rect) != null)
                .OrderBy(f => f.Rect.DistanceTo(g.Center)).ToList(), g.Dps * _horizon, Worth);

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
            var near = _foes.Where(t => _aimed?.Contains(t.Id) != true && _ours.Any(s => V2.Distance(s.At, t.Center) <= s.Reach + range + t.Size)).ToList();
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
                double min = _data.Tiles(wd.MinRange);
                // Line and cross weapons along the aim's axes; the rest in three bands from the edge of range inward.
                var spots = wd.Geometry is Geometry.Line or Geometry.Cross ? Axes(aim.Rect, range, min)
                    : new[] { range, range - 3, range - 6 }.Where(outer => outer > min).SelectMany(outer => Band(aim.Rect, outer, outer - 3));
                foreach (var at in spots)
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

        /// <summary>The combat units' spots in Relay <paramref name="r"/>'s reach, as if it stood.</summary>
        public List<Candidate> GunsWith(Candidate r, UnitDef relay, List<UnitDef> guns, IReadOnlySet<int> aimed)
        {
            if (relay.Element is not { } element) return [];
            var (board, ours, reach) = (_board, _ours, _reach);
            double range = _data.Tiles(relay.InfluenceRange);
            _board = _board.With(r.Center, range, element.ToInfluence());
            // Only spots and aims in the Relay's own reach: those are what it unlocks.
            _ours = [(r.Center, range)];
            // Only at targets we can't attack now.
            (_reach, _aimed) = (null, aimed);
            try { return guns.SelectMany(Guns).ToList(); }
            finally { (_board, _ours, _reach, _aimed) = (board, ours, reach, null); }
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
            var open = reach.Where(t => !ShotModel.Damages(_w, _me.Team, c.Center, facing, wd, range, min, t, plan: _cfg.Candidates.PlanBlockers)).ToHashSet();
            double dps = launcher ? AirDefense.LauncherDps(_data, wd, _cfg.Candidates.LauncherDuty) : _data.DamagePerSecond(wd.Dps);
            double damage = dps * window;
            // With volleyLines, a volley deals the share of its pellet lines that reach a target (point-blank, all of them).
            if (_cfg.Utility.VolleyLines && wd.Mode == WeaponMode.Volley && wd.FanAngles.Count > 0 && reach.Count > 0 && reach[0].Rect.DistanceTo(c.Center) > 1)
                damage *= wd.FanAngles.Count(lane => reach.Any(t => t.Rect.SolidEnter(c.Center, facing.Dir().Rotated(lane)) is { } d && d <= range)) / (double)wd.FanAngles.Count;
            if (launcher && reach.Count > 0)
            {
                // What still lands through enemy anti-air: along the flight, or a flat cut where it covers the target.
                var first = reach[0].Center;
                damage *= _cfg.Utility.LauncherFlight ? Air().Share(wd, c.Center, first)
                    : Air().Guns.Any(g => V2.Distance(g.Center, first) <= g.Range) ? _cfg.Utility.LauncherVsAntiAir : 1;
            }
            bool IsCore(Structure t) => t.Def.Category == UnitCategory.Core;
            // A Core shot the enemy could block with a tower counts only until that tower would stand.
            double? blockAfter = _cfg.Utility.CoreBlockSeconds > 0 && !launcher && wd.Mode != WeaponMode.Pierce
                && _data.UnitList.Where(u => u.IsTower && _foes.Any(f => f.Def.Category == UnitCategory.Core && Placement.IsAvailable(_w, _w.PlayerById(f.Owner), u)))
                    .Select(u => (double?)u.BuildSeconds).Min() is { } build ? _cfg.Utility.CoreBlockSeconds + build : null;
            double core = Spend(reach, blockAfter is { } b ? damage * Math.Min(1, b / Math.Max(1e-9, window)) : damage, t => IsCore(t) ? _coreWorth : 0);
            double value = Spend(reach, damage, t => IsCore(t) || open.Contains(t) ? 0 : EnemyWorth(t));
            double opened = Spend(reach, damage, t => IsCore(t) || !open.Contains(t) ? 0 : EnemyWorth(t));
            // A unit that outlives the horizon keeps counting its damage on targets like these for FollowUpSeconds more, at FollowUpShare.
            double beyond = Math.Min(_cfg.Utility.FollowUpSeconds, Life(def, c) - (_horizon - c.BuildSeconds));
            if (beyond > 0 && window > 0) value += _cfg.Utility.FollowUpShare * beyond / window * (core + value + opened);
            double menace = Spend(reach, damage, t => _guns.TryGetValue(t.Id, out var g) ? _cfg.Candidates.MenaceShare * Menace(g).Value : 0);
            if (_cfg.Candidates.TowerMenace > 0 || _cfg.Candidates.AntiAirMenace > 0) value += Spend(reach, damage, Hinders);
            // Anti-air: the launchers whose flyers come within its air reach, at what their flyers break per hit point.
            double air = 0;
            if (wd.AntiAir)
                foreach (var g in _threat.Guns.Where(g => g.Aerial && V2.Distance(g.Center, c.Center) <= g.Range + _data.Tiles(wd.RangeVsAir)))
                {
                    // By power, what its air DPS can take of the launcher's; otherwise the launcher whole.
                    double take = _cfg.Utility.AntiAirByPower ? Math.Min(g.Dps, _data.DamagePerSecond(wd.DpsVsAir)) : g.Dps;
                    // Saturates at AntiAirNeedPerLauncher of our anti-air already in reach of this launcher.
                    double need = _cfg.Utility.AntiAirNeedPerLauncher, have = need > 0
                        ? _mine.Count(s => s.Def.Weapon is { AntiAir: true } aa && V2.Distance(g.Center, s.Center) <= g.Range + _data.Tiles(aa.RangeVsAir)) : 0;
                    air += Math.Max(0, 1 - (need > 0 ? have / need : 0)) * take * window * Menace(g).Value / Math.Max(1e-9, g.Dps * _horizon);
                }
            // Enemy ground its fire denies, for as long as it stands.
            double ground = 0;
            if (_cfg.Candidates.GroundValue > 0)
            {
                ground = _cfg.Candidates.GroundValue * Ground().Worth(c.Center, facing, wd, range, min, dps, launcher) * window / Math.Max(1e-9, _horizon);
            }
            if (core + value + opened + menace + air + ground <= 0) return null;
            var hits = reach.Where(t => !open.Contains(t)).ToList();
            return c with
            {
                Kind = menace > 0 || air > 0 ? CandidateKind.Defend : CandidateKind.Attack, CoreBlockAfter = blockAfter,
                Targets = reach.Select(t => t.Id).ToList(), TargetCount = hits.Count,
                TargetValue = value, TargetHp = hits.Sum(t => t.Hp), Damage = Math.Min(damage, reach.Sum(t => t.Hp)), HitsCore = hits.Any(IsCore),
                OpenValue = opened, OpenHp = open.Sum(t => t.Hp), OpenCoreValue = core, OpenCoreHp = reach.Where(IsCore).Sum(t => t.Hp),
                Menace = menace, Benefit = air, Ground = ground,
            };
        }

        AirDefense Air() => _air ??= new AirDefense(_w, s => s.Team != _me.Team, _horizon);

        GroundMap Ground() => _ground ??= new GroundMap(_w, _me, _cfg, OurFire(), OwnWorth, Air().Guns.Select(g => (g.Center, g.Range)).ToList());

        /// <summary>Our own guns, as the enemy's threat field sees them.</summary>
        ThreatField OurFire() => _ourFire ??= new ThreatField(_w, -1, _cfg.Candidates.LauncherDuty, _me.Team);

        /// <summary>Seconds an enemy gun lasts under our fire; with ourFireByLife, each of our guns counts only for the share of the horizon it lasts.</summary>
        double GunLife(ThreatField.Gun g)
        {
            if (_w.GetStructure(g.Id) is not { } s) return double.PositiveInfinity;
            double fire = OurFire().Guns.Where(o => (!s.Def.ImmuneToAerial || !o.Aerial) && OurFire().Damages(o, s)).Sum(o => o.Dps
                * (_cfg.Candidates.OurFireByLife && _w.GetStructure(o.Id) is { } ours && _threat.DpsOn(ours) is > 0 and var on ? Math.Min(1, ours.Hp / on / _horizon) : 1));
            return fire > 0 ? s.Hp / fire : double.PositiveInfinity;
        }

        /// <summary>Crystal Flux within <paramref name="seconds"/>; while guns reach our Core, only within EconomyCoreHorizon times its time left.</summary>
        double Pays(ResourceNode n, double seconds) =>
            Yield(n, _cfg.Utility.EconomyCoreHorizon > 0 ? Math.Min(seconds, _cfg.Utility.EconomyCoreHorizon * _coreLeft) : seconds);

        /// <summary>Towers on the paths of enemy shots at our structures, graded by the damage they keep off.</summary>
        public List<Candidate> Towers(UnitDef def)
        {
            var found = new List<Candidate>();
            var seen = new HashSet<(int, int, Facing)>();
            var shots = Attackers().Where(g => !g.Aerial && g.Weapon.Mode != WeaponMode.Pierce)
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
            // Flyer sponges: nearer an enemy launcher than anything of ours, the tower takes its flyers.
            if (_cfg.Candidates.TowerSponges)
                foreach (var g in _threat.Guns.Where(g => g.Aerial && Menace(g).Hits.Count > 0))
                {
                    var first = Menace(g).Hits[0];
                    var at = g.Center + (first.Center - g.Center).Normalized() * Math.Max(1, first.Rect.DistanceTo(g.Center) - def.Footprint);
                    if (Spot(CandidateKind.Tower, def, at, Toward(at, g.Center), seen) is not { } c) continue;
                    var cmd = (PlaceCommand)c.Command;
                    if (new RectD(cmd.X, cmd.Y, cmd.X + def.Footprint, cmd.Y + def.Footprint).DistanceTo(g.Center) >= first.Rect.DistanceTo(g.Center)) continue;
                    // For TowerSpongeSeconds (0 = the horizon), or the launcher's life under our fire if shorter.
                    double seconds = Math.Min(_cfg.Candidates.TowerSpongeSeconds > 0 ? _cfg.Candidates.TowerSpongeSeconds : _horizon, GunLife(g));
                    double kept = Math.Min(_data.MaxHp(def), g.Dps * Math.Max(0, seconds - c.BuildSeconds));
                    if (kept > 0) found.Add(c with { Sponge = true, Defends = kept, Benefit = kept * Menace(g).Value / Math.Max(1e-9, g.Dps * _horizon) });
                }
            return found;
        }

        /// <summary>The enemy guns, and with AnticipatedThreat, at that share of its DPS the longest-reaching attacker the enemy
        /// could build at the edge of its influence nearest each of our structures in its reach.</summary>
        List<ThreatField.Gun> Attackers()
        {
            if (_attackers != null) return _attackers;
            _attackers = _threat.Guns.ToList();
            double share = _p.AnticipatedThreat ?? _cfg.Candidates.AnticipatedThreat;
            var foe = _w.Players.FirstOrDefault(e => e.Team != _me.Team && !e.Eliminated);
            if (share <= 0 || foe == null || _data.UnitList.Where(u => GroundGun(u) && Placement.IsAvailable(_w, foe, u)).MaxBy(u => u.Weapon!.Range) is not { } gun) return _attackers;
            var wd = gun.Weapon!;
            double range = _data.Tiles(wd.Range), min = _data.Tiles(wd.MinRange), dps = share * _data.DamagePerSecond(wd.Dps);
            foreach (var s in _mine)
            {
                if (_theirs.Count == 0) break;
                var src = _theirs.MinBy(t => V2.Distance(t.At, s.Center));
                var at = src.At + (s.Center - src.At).Normalized() * Math.Min(src.Reach, V2.Distance(src.At, s.Center));
                if (s.Rect.DistanceTo(at) <= range && s.Rect.DistanceTo(at) > min)
                    _attackers.Add(new ThreatField.Gun(-1 - _attackers.Count, foe.Team, at, Toward(at, s.Center), wd, range, min, dps, false));
            }
            return _attackers;
        }

        Candidate? Shield(UnitDef def, Candidate c, RectD rect)
        {
            double stopped = 0, worth = 0, delay = 0, damage = 0, time = Math.Max(0, _horizon - c.BuildSeconds);
            double delayShare = _p.TowerDelayShare ?? _cfg.Candidates.TowerDelayShare;
            foreach (var g in Attackers().Where(g => !g.Aerial))
            {
                var hits = Menace(g).Hits;
                // With towerByGunLife, the fire counts only while the gun lasts under ours.
                double lasts = _cfg.Candidates.TowerByGunLife ? Math.Min(time, GunLife(g)) : time;
                foreach (var s in hits.Where(s => ShotModel.TowerWouldStop(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, s, rect)))
                {
                    double dps = g.Dps / hits.Count;
                    stopped += dps;
                    damage += dps * lasts;
                    worth += dps * OwnWorth(s) / Math.Max(1e-9, s.MaxHp);
                    // A doomed unit's value, for the share of the fire killing it that the tower delays.
                    double on = delayShare > 0 ? _threat.DpsOn(s) : 0;
                    if (on > 0 && on * _horizon >= s.Hp) delay += delayShare * OwnWorth(s) * Math.Min(1, dps / on);
                }
            }
            if (stopped <= 0) return null;
            double hp = _data.MaxHp(def), kept = Math.Min(hp, damage);
            // A tower that outlasts the horizon keeps counting what it keeps off for FollowUpSeconds more.
            double follow = (_p.TowerFollowUpShare ?? _cfg.Utility.FollowUpShare) * Math.Min(hp - kept, stopped * _cfg.Utility.FollowUpSeconds);
            // With TowerLifeSeconds, worth as many times more as it outlasts the cheapest tower under the fire at its spot.
            double most = _cfg.Utility.TowerLifeSeconds, outlasts = 1;
            if (most > 0 && _data.UnitList.Where(u => u.IsTower && Placement.IsAvailable(_w, _me, u)).MinBy(u => _data.CostOf(u)) is { } plain)
            {
                double fire = Math.Max(stopped, c.Threat);
                outlasts = Math.Min(most, hp / fire) / Math.Max(1e-9, Math.Min(most, _data.MaxHp(plain) / fire));
            }
            return c with { Defends = kept, Benefit = outlasts * (kept + follow) * worth / stopped + delay };
        }
    }
}
