using System.Linq;
using Seldera.Sim;

namespace Seldera.Sim.Ai;

// Anti-air coverage as the AI reasons about it: every live anti-air structure the filter admits becomes a gun.
// A gun that is locked onto a ground target stays busy until that target is down; one that is not locked only reaches as far as its current ground target.
// What a flight is worth is then the share of its damage that still lands before the guns on its path bring it down.
public sealed class AirDefense {
    /// <summary>
    /// HalfArc 180 means the gun covers every direction. Damage is per shot, not per second.
    /// </summary>
    public readonly record struct Gun(V2 Center, double Range, double Damage, double Interval, double ShotSpeed, double BusyUntil, V2 Facing = default, double HalfArc = 180, int Id = 0);

    public AirDefense(World w, System.Func<Structure, bool> include, double horizon = 120, double reaction = 0.0, bool arcs = true) {
        _data = w.Data;
        // The horizon is at least 1, so the average in Share never divides by zero.
        _horizon = System.Math.Max(1, horizon);
        _reaction = System.Math.Max(0, reaction);
        foreach (var b in w.Structures) {
            if (b.Dead) continue;
            var wd = b.Def.Weapon;
            if (wd is not { AntiAir: true } || !include(b)) continue;
            var range = _data.Tiles(wd.RangeVsAir);
            var busyUntil = 0.0;
            var marked = b.Target;
            if (!marked.IsNone && !marked.IsFlyer && w.GetStructure(marked.Id) is { Dead: false } target) {
                // A locked gun stays busy for the time it needs to kill its target at its ground
                // rate. The 1e-9 floor keeps a zero rate from dividing by zero.
                if (wd.TargetLock) busyUntil = target.Hp / System.Math.Max(1e-9, _data.DamagePerSecond(wd.Dps));
                else range = System.Math.Min(range, target.Rect.DistanceTo(b.Center));
            }
            var faces = arcs && wd.Geometry == Geometry.Arc;
            // Damage per shot is the air rate times the interval. The floors on interval and shot
            // speed keep the firing loop in Fly finite.
            _guns.Add(new Gun(b.Center, range, _data.DamagePerSecond(wd.DpsVsAir) * wd.ShotInterval, System.Math.Max(0.05, wd.ShotInterval), System.Math.Max(0.1, wd.ProjectileSpeed), busyUntil, faces ? b.Facing.Dir() : default, faces ? wd.ArcDegrees * 0.5 : 180, b.Id));
        }
    }

    public System.Collections.Generic.IReadOnlyList<Gun> Guns => _guns;

    // Damage per second a launcher delivers through its craft. With a duty given, the craft's own rate scaled by it;
    // otherwise one sortie's drops over the time between launches, at the given distance or, failing that,
    // three quarters of the launcher's own range.
    public static double LauncherDps(GameData data, WeaponDef launcher, double duty, double? distance = null) {
        if (launcher.Flyer == null || !data.Flyers.TryGetValue(launcher.Flyer, out var fd)) return 0;
        if (duty > 0) return data.DamagePerSecond(fd.Dps) * duty;
        // Example: a launcher range of 8 tiles gives a default distance of 6.
        var (arrival, shots, interval) = Sortie(fd, distance ?? 0.75 * data.Tiles(launcher.Range));
        return shots * Drop(data, fd) / Between(fd, launcher, arrival + (shots - 1) * interval);
    }

    // A launcher's craft heading from->to against the guns that are free right away:
    // when it arrives, when it dies, and the share of its damage that still lands.
    public Flight Fly(WeaponDef launcher, V2 from, V2 to) => Fly(launcher, from, to, _guns.Where(g => g.BusyUntil <= 0));

    public readonly record struct Flight(double Arrival, double Death, double Share);

    public double Share(WeaponDef launcher, V2 from, V2 to) {
        // Without guns or without a craft there is nothing to lose.
        if (_guns.Count == 0 || launcher.Flyer == null) return 1;
        // Endpoints are rounded to quarter units, so paths within about 0.125 of each other share
        // a cached share.
        var key = (launcher, Q(from.X), Q(from.Y), Q(to.X), Q(to.Y));
        if (_shares.TryGetValue(key, out var cached)) return cached;
        var meet = _guns.Where(g => Reaches(g, from, to)).ToList();
        // Busy guns join once their commitment ends: the horizon is split at those instants and each stretch is weighted by its length.
        var bounds = meet.Select(g => g.BusyUntil).Where(t => t > 0 && t < _horizon).Distinct().OrderBy(t => t).ToList();
        var total = 0.0;
        var start = 0.0;
        foreach (var end in bounds.Append(_horizon)) {
            if (end > start) total += (end - start) * Fly(launcher, from, to, meet.Where(g => g.BusyUntil <= start)).Share;
            start = end;
        }
        _shares[key] = total /= _horizon;
        return total;
    }

    // Whether a gun's range covers the flight at its nearest approach to the gun.
    internal static bool Reaches(Gun g, V2 from, V2 to) {
        var d = to - from;
        var l2 = d.LengthSq;
        // u is the path point nearest the gun, clamped to the segment. A zero-length path tests
        // only from.
        var u = l2 > 1e-9 ? System.Math.Clamp((g.Center - from).Dot(d) / l2, 0.0, 1.0) : 0.0;
        return V2.Distance(from + d * u, g.Center) <= g.Range;
    }

    static (double Arrival, int Shots, double Interval) Sortie(FlyerDef fd, double distance) {
        // The craft stops 0.3 short of its target.
        var arrival = System.Math.Max(0, distance - 0.3) / System.Math.Max(0.1, fd.Speed);
        // For other behaviours, the count is the shots that fit in the lifetime left after
        // arrival, plus one. Example: lifetime 10, arrival 4 and interval 2 give floor(3)+1 = 4
        // shots.
        var shots = fd.Behavior switch {
            FlyerBehavior.Skimmer => System.Math.Max(1, fd.Shots),
            FlyerBehavior.Ashwing => 1,
            _ => System.Math.Max(1, (int)System.Math.Floor(System.Math.Max(0, fd.LifetimeSeconds - arrival) / System.Math.Max(0.05, fd.ShotInterval)) + 1),
        };
        return (arrival, shots, shots > 1 ? fd.ShotInterval : 0.0);
    }

    static double Drop(GameData data, FlyerDef fd) => data.DamagePerSecond(fd.Dps) * fd.ShotInterval;
    /// <summary>
    /// For Stormray the cycle is the respawn time or the sortie spread over MaxFlyers, whichever is
    /// longer. Otherwise it is the sortie plus the respawn time.
    /// </summary>
    static double Between(FlyerDef fd, WeaponDef launcher, double end) => System.Math.Max(1e-9, fd.Behavior == FlyerBehavior.Stormray ? System.Math.Max(launcher.RespawnSeconds, end / System.Math.Max(1, launcher.MaxFlyers)) : end + launcher.RespawnSeconds);

    Flight Fly(WeaponDef launcher, V2 from, V2 to, System.Collections.Generic.IEnumerable<Gun> guns) {
        var fd = _data.Flyers[launcher.Flyer!];
        var speed = System.Math.Max(0.1, fd.Speed);
        var between = to - from;
        var dist = between.Length;
        var length = System.Math.Max(0, dist - 0.3);
        // A zero-length path gets a zero direction, so the craft stays at from.
        var dir = dist > 1e-9 ? between * (1 / dist) : new V2(0, 0);
        var (arrival, shotsMax, interval) = Sortie(fd, dist);
        // After arrival the craft holds its position.
        V2 At(double time) => from + dir * (System.Math.Min(time, arrival) * speed);
        // The craft is exposed until its last shot is out.
        var span = arrival + (shotsMax - 1) * interval;

        // Every shot a gun fires at the craft while it is in range, by the instant it lands.
        var strikes = new System.Collections.Generic.List<(double At, double Damage)>();
        foreach (var g in guns) {
            var off = from - g.Center;
            var ol = off.Dot(dir);
            var oc = off.LengthSq - g.Range * g.Range;
            // Entry and exit along the path solve t² + 2·ol·t + oc = 0. A negative disc means the
            // line misses the circle.
            var disc = ol * ol - oc;
            var within = V2.Distance(to, g.Center) <= g.Range;
            if (disc < 0 && !within) continue;
            // The path meets the circle in a span; a craft that ends inside stays under fire until its last shot.
            var into = System.Math.Max(0, -ol - System.Math.Sqrt(System.Math.Max(0, disc)));
            var out_ = System.Math.Min(length, -ol + System.Math.Sqrt(System.Math.Max(0, disc)));
            // A line that meets the circle only behind the start or past the stop misses it too.
            if (into > out_ && !within) continue;
            var (lo, hi) = disc >= 0 && into <= out_ ? (into / speed, within ? span : out_ / speed) : (arrival, span);
            // The gun opens fire after its reaction time, once per interval, and only inside its arc; a shot lands after its flight time.
            var fire = lo + _reaction;
            while (fire <= hi + 1e-9) {
                if (g.HalfArc >= 180 || WeaponGeometry.InArc(g.Center, g.Facing, g.HalfArc, At(fire))) {
                    var land = fire + V2.Distance(At(fire), g.Center) / g.ShotSpeed;
                    // Once a shot would land after the last drop, the gun's remaining shots are
                    // not counted.
                    if (land > span) break;
                    strikes.Add((land, g.Damage));
                }
                fire += g.Interval;
            }
        }
        strikes.Sort((x, y) => x.At.CompareTo(y.At));
        var hp = _data.MaxHp(fd);
        var death = double.PositiveInfinity;
        var damage = 0.0;
        // Death is the first landing that brings total damage to max HP. It stays infinite if that
        // never happens.
        foreach (var (at, dmg) in strikes) if ((damage += dmg) >= hp - 1e-9) { death = at; break; }
        var shots = 0;
        for (var s = 0; s < shotsMax; s++) if (arrival + s * interval < death) shots++;
        // The share is the drop rate over a cycle cut short by death, divided by the full rate,
        // capped at 1. Example: 4 shots, span 10, respawn 5, death at 6 after 2 shots gives
        // (2/11)/(4/15) ≈ 0.68.
        var share = shots == 0 ? 0.0 : System.Math.Min(1.0, (shots / Between(fd, launcher, System.Math.Min(death, span))) / (shotsMax / Between(fd, launcher, span)));
        return new Flight(arrival, death, share);
    }

    static int Q(double v) => (int)System.Math.Round(v * 4);

    readonly GameData _data;
    readonly double _horizon, _reaction;
    readonly System.Collections.Generic.List<Gun> _guns = new();
    readonly System.Collections.Generic.Dictionary<(WeaponDef Launcher, int FromX, int FromY, int ToX, int ToY), double> _shares = new();
}
