using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim;

/// <summary>
/// Structure weapons, flyers and projectiles:
///   - A direct shot is stopped by its target, by any enemy tower in its way, or by a
///     collateral objective along its line.
///   - Aerial deliveries land on their target from above; a directional shield absorbs
///     only hits entering through the face it faces.
/// Marching projectiles advance tile by tile against the structure occupancy grid.
/// </summary>
public static class Combat
{
    // Nudge a sampled point a hair past a tile boundary so floor() never lands exactly
    // on the edge between two tiles (which would double-visit tiles).
    private const double TileNudge = 1e-6;
    private const double AerialFallSeconds = 0.3;        // air-to-ground strike falls this long before landing
    private const double BombFallSeconds = 1.0;          // ashwing bombs fall a second

    private const double ArriveRadius = 0.3;             // a flyer "arrives" within this distance of its destination

    /// <summary>A structure the scenario marks as a collateral objective: no weapon picks
    /// it as a target.</summary>
    public static bool IsCollateralObjective(World w, Structure s) =>
        w.ScenarioPolicy?.CollateralObjectives.Contains(s.Id) == true;

    // ---------------------------------------------------------------
    //  Structure weapons
    // ---------------------------------------------------------------

    public static void UpdateStructures(World w)
    {
        double dt = w.Dt;
        int n = w.Structures.Count;
        // The count is taken before the loop. Flyers launched or projectiles spawned this tick are
        // appended, and they are first updated next tick.
        for (int k = 0; k < n; k++)
        {
            Structure s = w.Structures[k];
            if (s.Dead || s.Def.Weapon is not { } wd) continue;

            // Timers tick down before the Firing check, so they keep running while a structure is
            // not firing.
            s.SinceFired += dt;
            s.Cooldown = TickTimer.Down(s.Cooldown, dt);
            s.SwitchTimer = TickTimer.Down(s.SwitchTimer, dt);
            s.LaunchTimer = TickTimer.Down(s.LaunchTimer, dt);
            if (!s.Firing) continue;

            switch (wd.Mode)
            {
                case WeaponMode.Volley: UpdateVolley(w, s, wd); break;
                case WeaponMode.Launcher: UpdateLauncher(w, s, wd); break;
                default: UpdateGun(w, s, wd); break;
            }
        }
    }

    /// <summary>Single/sniper/ramp/pierce/split: pick a target (locking where the weapon locks),
    /// and fire when the shot timer and switch timers allow.</summary>
    private static void UpdateGun(World w, Structure s, WeaponDef wd)
    {
        TargetRef previous = s.Target;
        // Non-locking weapons re-acquire every tick. Locking weapons keep a target while it stays
        // valid.
        if (!wd.TargetLock || !TargetStillValid(w, s, wd, s.Target))
            s.Target = AcquireTarget(w, s, wd);

        // No target: the gun idles and its ramp resets.
        if (s.Target.IsNone) { s.RampCount = 0; return; }

        // Ramp resets whenever the target changes; a cross swings its arm toward a new structure target.
        if (s.Target != previous)
        {
            s.RampCount = 0;
            // Only a change of arm starts the switch delay. The gun cannot fire until both the
            // cooldown and the switch timer reach zero.
            if (wd.Geometry == Geometry.Cross && !s.Target.IsFlyer)
            {
                Structure? tgt = w.GetStructure(s.Target.Id);
                if (tgt != null)
                {
                    WeaponGeometry.Test(s.Center, s.Facing, wd, w.Data.Tiles(wd.Range), 0, tgt.Rect, out Facing arm);
                    if (arm != s.AimDir)
                    {
                        s.AimDir = arm;
                        s.SwitchTimer = wd.SwitchDelay;
                    }
                }
            }
        }
        if (s.Cooldown > 0 || s.SwitchTimer > 0) return;
        FireGun(w, s, wd);
    }

    private static void FireGun(World w, Structure s, WeaponDef wd)
    {
        GameData d = w.Data;
        double interval = wd.ShotInterval;
        double damageBudget = d.DamagePerSecond(wd.Dps) * wd.ShotInterval;
        if (wd.Mode == WeaponMode.Ramp)
        {
            // Ramp up shot by shot while the target holds.
            double slowInterval = wd.DpsMin > 0 ? wd.ShotInterval * wd.Dps / wd.DpsMin : wd.ShotInterval;
            // Progress is RampCount/RampShots, capped at 1, and the count is bumped after use.
            // With 4 ramp shots the example gives intervals 2.0, 1.625, 1.25, 0.875, then 0.5 from
            // then on. With no ramp shots it fires at full rate at once.
            double t = wd.RampShots <= 0 ? 1.0 : System.Math.Min(1.0, (double)s.RampCount / wd.RampShots);
            interval = slowInterval + (wd.ShotInterval - slowInterval) * t;
            s.RampCount++;
        }

        V2 origin = s.Center;
        double range = d.Tiles(wd.Range);

        if (s.Target.IsFlyer)
        {
            Flyer f = w.GetFlyer(s.Target.Id);
            // A vanished target yields no shot and leaves the cooldown untouched.
            if (f == null) return;
            V2 dir = (f.Pos - origin).Normalized();
            // Anti-air shells home on the flyer every tick, so their travel cap is 2.5 times air
            // range rather than the straight-line distance.
            w.Projectiles.Add(new Projectile
            {
                Id = w.NewId(), Owner = s.Owner, Team = s.Team, Kind = ProjectileKind.AntiAir,
                Visual = s.Def.Id, SourceId = s.Id, Pos = origin, PrevPos = origin, Dir = dir,
                Speed = wd.ProjectileSpeed, MaxDistance = d.Tiles(wd.RangeVsAir) * 2.5,
                Damage = d.DamagePerSecond(wd.DpsVsAir) * wd.ShotInterval, Target = s.Target,
            });
            w.Events.Add(new ShotEvent(s.Id, s.Def.Id, origin, dir));
        }
        else
        {
            Structure tgt = w.GetStructure(s.Target.Id);
            if (tgt == null) return;
            V2 dir;
            double lineEnd;
            if (wd.Geometry is Geometry.Cross or Geometry.Line)
            {
                // Fixed-arm geometry: a cross fires along its latched arm, the other along its facing.
                dir = FacingExt.Dir(wd.Geometry == Geometry.Cross ? s.AimDir : s.Facing);
                // Fixed arms fire the full range plus half a tile, whatever the target's distance.
                lineEnd = range + 0.5;
            }
            else
            {
                V2? aim = WeaponGeometry.Aim(origin, s.Facing, wd, range, tgt.Rect);
                // Without an aim point from the geometry, the shot aims at the target's nearest
                // tile centre.
                V2 to = aim ?? tgt.Rect.NearestTileCenter(origin);
                dir = (to - origin).Normalized();
                // The shot runs one tile past the aim point so the walk reaches the tile it aims
                // at.
                lineEnd = V2.Distance(to, origin) + 1;
            }
            ProjectileKind kind = wd.Mode == WeaponMode.Pierce ? ProjectileKind.Pierce : ProjectileKind.Direct;
            w.Projectiles.Add(new Projectile
            {
                Id = w.NewId(), Owner = s.Owner, Team = s.Team, Kind = kind,
                Visual = s.Def.Id, SourceId = s.Id, Pos = origin, PrevPos = origin, Dir = dir,
                Speed = wd.ProjectileSpeed, MaxDistance = lineEnd, Damage = damageBudget,
                Target = s.Target, HitIds = kind == ProjectileKind.Pierce ? new HashSet<int>() : null,
                SplitOnHit = wd.Mode == WeaponMode.Split, SplitFraction = wd.SplitFraction,
                SplitRange = wd.SplitRange * w.Data.Balance.Scales.TilesPerUnitWidth,
                SplitDepths = wd.SplitRows,
            });
            w.Events.Add(new ShotEvent(s.Id, s.Def.Id, origin, dir));
        }

        s.Cooldown = interval;
        s.SinceFired = 0;
    }

    /// <summary>Gatling burst: split the weapon's DPS across its pellets and emit one
    /// first-contact pellet per fan lane once any lane would strike a hostile.</summary>
    private static void UpdateVolley(World w, Structure s, WeaponDef wd)
    {
        // No lock: the target is re-acquired every tick.
        s.Target = AcquireTarget(w, s, wd);
        // A volley waits, without spending its cooldown, until at least one lane would actually
        // strike a hostile in range.
        if (s.Cooldown > 0 || s.Target.IsNone || !AnyPelletHits(w, s, wd)) return;

        GameData d = w.Data;
        double total = d.DamagePerSecond(wd.Dps) * wd.ShotInterval;
        // Max(1, …) keeps a zero pellet count from dividing by zero. A budget of 12 over 4 pellets
        // gives 3 each.
        double per = total / System.Math.Max(1, wd.PelletsForRating);
        // A pellet's damage moves from the near value to the far value over its range.
        double perFar = wd.DpsMin > 0
            ? d.DamagePerSecond(wd.DpsMin) * wd.ShotInterval / System.Math.Max(1, wd.PelletsForRating)
            : per;
        V2 origin = s.Center;
        foreach (double lane in wd.FanAngles)
        {
            V2 dir = FacingExt.Dir(s.Facing).Rotated(lane);
            w.Projectiles.Add(new Projectile
            {
                Id = w.NewId(), Owner = s.Owner, Team = s.Team, Kind = ProjectileKind.FirstContact,
                Visual = s.Def.Id, SourceId = s.Id, Pos = origin, PrevPos = origin, Dir = dir,
                Speed = wd.ProjectileSpeed, MaxDistance = d.Tiles(wd.Range), Damage = per,
                DamageFar = perFar, ExcludeId = s.Id,
            });
            w.Events.Add(new ShotEvent(s.Id, s.Def.Id, origin, dir));
        }
        s.Cooldown = wd.ShotInterval;
        s.SinceFired = 0;
    }

    private static bool AnyPelletHits(World w, Structure s, WeaponDef wd)
    {
        double range = w.Data.Tiles(wd.Range);
        V2 from = s.Center;
        var hostiles = new List<Structure>();
        foreach (Structure q in w.Structures)
            if (!q.Dead && q.Completed && q.Team != s.Team && !IsCollateralObjective(w, q) && q.Rect.DistanceTo(from) <= range)
                hostiles.Add(q);
        foreach (double lane in wd.FanAngles)
        {
            V2 dir = FacingExt.Dir(s.Facing).Rotated(lane);
            foreach (Structure q in hostiles)
                if (q.Rect.SolidEnter(from, dir) is { } t && t <= range) return true;
        }
        return false;
    }

    /// <summary>Launchers: free-flying aerial units.</summary>
    private static void UpdateLauncher(World w, Structure s, WeaponDef wd)
    {
        FlyerDef fd = w.Data.Flyers[wd.Flyer];
        if (fd.Behavior == FlyerBehavior.Stormray)
        {
            // A stormray launcher picks a fresh target per launch without storing it. Its respawn
            // timer runs from each launch rather than from the flyer's end.
            if (s.ActiveFlyers >= wd.MaxFlyers || s.LaunchTimer > 0) return;
            TargetRef t = AcquireTarget(w, s, wd);
            if (t.IsNone) return;
            Launch(w, s, fd, t.Id);
            s.LaunchTimer = wd.RespawnSeconds;
        }
        else
        {
            // Other launchers keep their target while it stays valid and launch at it
            // whenever a flyer slot is free and the launch timer has run out.
            if (!TargetStillValid(w, s, wd, s.Target))
                s.Target = AcquireTarget(w, s, wd);
            // Other launchers get their respawn timer when a flyer ends, in EndFlyer.
            if (s.Target.IsNone || s.ActiveFlyers >= wd.MaxFlyers || s.LaunchTimer > 0) return;
            Launch(w, s, fd, s.Target.Id);
        }
    }

    private static void Launch(World w, Structure s, FlyerDef fd, int targetId)
    {
        w.AddFlyer(fd, s, targetId);
        s.ActiveFlyers++;
        s.SinceFired = 0;
        w.Events.Add(new ShotEvent(s.Id, fd.Id, s.Center, FacingExt.Dir(s.Facing)));
    }

    private static bool TargetStillValid(World w, Structure s, WeaponDef wd, TargetRef t)
    {
        if (t.IsNone) return false;
        if (t.IsFlyer)
        {
            Flyer f = w.GetFlyer(t.Id);
            // A flyer target must still be inside the weapon geometry. A structure target is
            // checked only for existence, completion and collateral status.
            return f != null && WeaponGeometry.TestPoint(w, s, wd, f.Pos) != null;
        }
        Structure tgt = w.GetStructure(t.Id);
        return tgt != null && tgt.Completed && !IsCollateralObjective(w, tgt);
    }

    /// <summary>The facing a cross opens to: the arm that reaches the nearest hostile
    /// structure; failing that, the arm pointing most nearly at the nearest hostile core.</summary>
    public static Facing OpeningAim(World w, Structure s, WeaponDef wd)
    {
        double range = w.Data.Tiles(wd.Range);
        double minRange = w.Data.Tiles(wd.MinRange);
        double best = double.MaxValue;
        int bestId = int.MaxValue;
        Facing? bestFacing = null;
        foreach (Structure q in w.Structures)
        {
            if (q.Dead || q.Team == s.Team || IsCollateralObjective(w, q)) continue;
            Facing f;
            if (WeaponGeometry.Test(s.Center, s.Facing, wd, range, minRange, q.Rect, out f) is { } t
                && (t < best || (t == best && q.Id < bestId)))
            { best = t; bestId = q.Id; bestFacing = f; }
        }
        if (bestFacing is { } facing) return facing;

        // Nothing covered: aim along the arm closest to the direction of the nearest hostile core.
        Structure? core = w.Structures
            .Where(t => !t.Dead && t.Team != s.Team && t.Def.Category == UnitCategory.Core)
            .OrderBy(t => V2.Distance(t.Center, s.Center)).ThenBy(t => t.Id).FirstOrDefault();
        // With no hostile core left, the cross opens North.
        if (core == null) return Facing.North;
        V2 to = core.Center - s.Center;
        // Rounding to 9 digits makes near-equal dot products tie. OrderByDescending is stable, so
        // the earliest enum value wins a tie.
        return System.Enum.GetValues<Facing>()
            .OrderByDescending(f => System.Math.Round(FacingExt.Dir(f).Dot(to), 9))
            .First();
    }

    // ---------------------------------------------------------------
    //  Targeting: the nearest completed hostile structure (or flyer, for anti-air
    //  weapons) that the weapon geometry reaches; ties go to the lower id.
    // ---------------------------------------------------------------

    public static TargetRef AcquireTarget(World w, Structure s, WeaponDef wd, int excludeStructureId = 0)
    {
        double best = double.MaxValue;
        TargetRef bestRef = TargetRef.None;

        foreach (Structure t in w.Structures)
        {
            if (t.Dead || !t.Completed || t.Team == s.Team || t.Id == excludeStructureId) continue;
            if (IsCollateralObjective(w, t)) continue;
            if (WeaponGeometry.Test(w, s, wd, t.Rect) is { } dist && (dist < best || (dist == best && t.Id < bestRef.Id)))
            { best = dist; bestRef = new TargetRef(t.Id, false); }
        }
        // Flyers are ranked by the same distance as structures. An equally distant target with a
        // lower id replaces the current one.
        if (wd.AntiAir)
        {
            foreach (Flyer f in w.Flyers)
            {
                if (f.Dead || f.Team == s.Team) continue;
                if (WeaponGeometry.TestPoint(w, s, wd, f.Pos) is { } dist && (dist < best || (dist == best && f.Id < bestRef.Id)))
                { best = dist; bestRef = new TargetRef(f.Id, true); }
            }
        }
        return bestRef;
    }

    // ---------------------------------------------------------------
    //  Flyers
    // ---------------------------------------------------------------

    /// <summary>Advance every flyer: move toward its target, drop strikes on arrival,
    /// leave when the job is done. Strikes are delivered as fused projectiles.</summary>
    public static void UpdateFlyers(World w)
    {
        double dt = w.Dt;
        int n = w.Flyers.Count;
        // Only flyers present at the start of the tick move. Any added during the loop wait for
        // the next tick.
        for (int k = 0; k < n; k++)
        {
            Flyer f = w.Flyers[k];
            if (f.Dead) continue;
            f.PrevPos = f.Pos;
            f.Cooldown = TickTimer.Down(f.Cooldown, dt);

            Structure? target = w.GetStructure(f.TargetId);
            // An unfinished target counts as gone, so skimmers and ashwings leave and stormrays
            // search again.
            if (target is { Completed: false }) target = null;      // an unfinished build is no target

            switch (f.Def.Behavior)
            {
                case FlyerBehavior.Skimmer:
                    if (target == null) { EndFlyer(w, f, false); break; }
                    if (!MoveTo(f, target.Center, dt)) break;
                    if (f.Cooldown <= 0)
                    {
                        DropAerial(w, f, target, w.Data.DamagePerSecond(f.Def.Dps) * f.Def.ShotInterval,
                            0, 0, AerialFallSeconds);
                        f.Cooldown = f.Def.ShotInterval;
                        // A skimmer drops one strike per shot interval after arriving. It leaves
                        // after its last shot.
                        if (--f.ShotsLeft <= 0) EndFlyer(w, f, false);
                    }
                    break;

                case FlyerBehavior.Stormray:
                    f.LifeLeft = TickTimer.Down(f.LifeLeft, dt);
                    // Retargeting runs before the lifetime check because a successful search
                    // refreshes LifeLeft. A flyer whose time ran out this tick but finds a new
                    // target stays in play.
                    if (target == null)
                    {
                        Structure? next = StormraySearch(w, f);
                        if (next == null) { EndFlyer(w, f, false); break; }
                        f.TargetId = next.Id; target = next;
                    }
                    // Out of lifetime: the flyer leaves.
                    if (f.LifeLeft <= 0)
                    {
                        EndFlyer(w, f, false);
                        break;
                    }
                    if (!MoveTo(f, target.Center, dt)) break;
                    if (f.Cooldown <= 0)
                    {
                        DropAerial(w, f, target, w.Data.DamagePerSecond(f.Def.Dps) * f.Def.ShotInterval,
                            0, 0, AerialFallSeconds);
                        f.Cooldown = f.Def.ShotInterval;
                    }
                    break;

                case FlyerBehavior.Ashwing:
                    if (target == null) { EndFlyer(w, f, false); break; }
                    // An ashwing drops a single bomb on arrival and leaves.
                    if (MoveTo(f, target.Center, dt))
                    {
                        DropAerial(w, f, target, w.Data.DamagePerSecond(f.Def.Dps) * f.Def.ShotInterval,
                            f.Def.SplashRadiusTiles, f.Def.SplashFraction, BombFallSeconds, bomb: true);
                        EndFlyer(w, f, false);
                    }
                    break;
            }
        }
    }

    /// <summary>Nearest completed hostile structure within search range that lies under the
    /// flyer or whose nearest point or centre lies inside the flyer's search arc; ties go to
    /// the lower id. Finding one refreshes the flyer's lifetime.</summary>
    private static Structure? StormraySearch(World w, Flyer f)
    {
        double range = w.Data.Tiles(f.Def.SearchRange);
        double halfArc = f.Def.SearchArcDegrees * 0.5;
        Structure? best = null;
        double bestDist = double.MaxValue;
        foreach (Structure t in w.Structures)
        {
            if (t.Dead || !t.Completed || t.Team == f.Team || IsCollateralObjective(w, t)) continue;
            V2 near = t.Rect.NearestPoint(f.Pos);
            double dist = V2.Distance(near, f.Pos);
            if (dist > range) continue;
            if (!t.Rect.Contains(f.Pos) && !WeaponGeometry.InArc(f.Pos, f.Heading, halfArc, near)
                && !WeaponGeometry.InArc(f.Pos, f.Heading, halfArc, t.Center)) continue;
            if (dist < bestDist || (dist == bestDist && best != null && t.Id < best.Id))
            { best = t; bestDist = dist; }
        }
        // With an on-kill bonus, the bonus is added and capped at the full lifetime, otherwise the
        // lifetime resets to full. With lifetime 10 and bonus 4, 3 left becomes 7 and 8 left
        // becomes 10.
        if (best != null)
            f.LifeLeft = f.Def.LifeOnKillSeconds is { } onKill
                ? System.Math.Min(f.Def.LifetimeSeconds, f.LifeLeft + onKill)
                : f.Def.LifetimeSeconds;
        return best;
    }

    /// <summary>Steer the flyer toward a destination point; true on arrival.</summary>
    private static bool MoveTo(Flyer f, V2 dest, double dt)
    {
        V2 toT = dest - f.Pos;
        double dist = toT.Length;
        // Inside the arrive radius the flyer does not move and keeps its heading. Beyond it, dist
        // is nonzero, so the division below is defined.
        if (dist <= ArriveRadius) return true;
        double step = f.Def.Speed * dt;
        V2 unit = toT * (1.0 / dist);
        f.Heading = unit;
        // The flyer snaps to the destination when the step would overshoot it.
        if (step >= dist) { f.Pos = dest; return true; }
        f.Pos = f.Pos + unit * step;
        return false;
    }

    private static void DropAerial(World w, Flyer f, Structure target, double damage,
        double splashRadius, double splashFraction, double fall, bool bomb = false)
    {
        // The strike spawns on the target's centre, not under the flyer. SourceId is the home
        // launcher, so damage stats credit the launcher.
        w.Projectiles.Add(new Projectile
        {
            Id = w.NewId(), Owner = f.Owner, Team = f.Team,
            Kind = bomb ? ProjectileKind.Bomb : ProjectileKind.Aerial,
            Visual = f.Def.Id, SourceId = f.HomeId, Pos = target.Center, PrevPos = target.Center,
            Dir = f.Heading, Damage = damage * f.DamageScale, Target = new TargetRef(target.Id, false),
            FuseLeft = fall, SplashRadius = splashRadius, SplashFraction = splashFraction,
        });
        w.Events.Add(new ShotEvent(f.Id, f.Def.Id, f.Pos, f.Heading));
    }

    /// <summary>Remove the flyer and free its slot at the home launcher; non-stormray
    /// launchers wait one full respawn timer before the next launch.</summary>
    private static void EndFlyer(World w, Flyer f, bool shotDown)
    {
        // The guard keeps a flyer that ends twice from freeing its launcher slot twice. The Max(0)
        // clamp keeps the count from going negative.
        if (f.Dead) return;
        f.Dead = true;
        w.Events.Add(new FlyerDestroyedEvent(f.Id, f.Def.Id, f.Pos, shotDown));
        Structure? home = w.GetStructure(f.HomeId);
        if (home?.Def?.Weapon is { } wd)
        {
            home.ActiveFlyers = System.Math.Max(0, home.ActiveFlyers - 1);
            if (f.Def.Behavior != FlyerBehavior.Stormray) home.LaunchTimer = wd.RespawnSeconds;
        }
    }

    // ---------------------------------------------------------------
    //  Projectiles
    // ---------------------------------------------------------------

    public static void UpdateProjectiles(World w)
    {
        double dt = w.Dt;
        int n = w.Projectiles.Count;
        // Indexing up to the starting count lets Hit append split shots without disturbing the
        // loop. Those shots first move next tick.
        for (int k = 0; k < n; k++)
        {
            Projectile p = w.Projectiles[k];
            if (p.Dead) continue;
            p.PrevPos = p.Pos;
            switch (p.Kind)
            {
                case ProjectileKind.AntiAir: UpdateAntiAir(w, p, dt); break;
                case ProjectileKind.Aerial:
                case ProjectileKind.Bomb: UpdateFused(w, p, dt); break;
                default: UpdateMarching(w, p, dt); break;
            }
        }
    }

    private static void UpdateAntiAir(World w, Projectile p, double dt)
    {
        Flyer? f = w.GetFlyer(p.Target.Id);
        // When the target flyer is already gone, the shell is discarded.
        if (f == null) { p.Dead = true; return; }        // target already gone
        V2 toT = f.Pos - p.Pos;
        double dist = toT.Length;
        double step = p.Speed * dt;
        p.Traveled += step;
        // A hit lands when the flyer is within one step. Otherwise the shell re-aims at the
        // flyer's current position each tick.
        if (dist <= step)
        {
            p.Pos = f.Pos; p.Dead = true;
            // Air stats count damage up to the flyer's remaining hp, and the kills.
            Player? shooter = w.PlayerById(p.Owner);
            if (shooter != null)
            {
                var (dmg, kills) = shooter.Stats.AirDamageBy.GetValueOrDefault(p.Visual);
                // A kill is counted when this hit takes the flyer to zero hp or below. Damage is
                // credited only up to the hp it had. A flyer with 5 hp hit for 8 credits 5 and one
                // kill.
                shooter.Stats.AirDamageBy[p.Visual] = (dmg + System.Math.Min(p.Damage, System.Math.Max(0, f.Hp)),
                    kills + (f.Hp - p.Damage <= 0 ? 1 : 0));
            }
            f.Hp -= p.Damage;
            w.Events.Add(new ImpactEvent(p.Visual, f.Pos, p.Damage, false, false, true));
            if (f.Hp <= 0) EndFlyer(w, f, true);
            return;
        }
        p.Dir = toT * (1.0 / dist);
        p.Pos = p.Pos + p.Dir * step;
        if (p.Traveled > p.MaxDistance) p.Dead = true;
    }

    /// <summary>Aerial and bomb deliveries fall a fixed number of seconds, then resolve on
    /// the locked structure from above. Bombs also splash other structures within their radius.</summary>
    private static void UpdateFused(World w, Projectile p, double dt)
    {
        p.FuseLeft = TickTimer.Down(p.FuseLeft, dt);
        if (p.FuseLeft > 0) return;
        p.Dead = true;
        // A target that no longer exists takes no hit, but the bomb still splashes around the drop
        // point.
        Structure? t = w.GetStructure(p.Target.Id);
        if (t != null) Hit(w, p, t, p.Pos, p.Damage, aerial: true, blocked: false);
        if (p.Kind == ProjectileKind.Bomb && p.SplashRadius > 0)
            foreach (Structure s in new List<Structure>(w.Structures))
            {
                // Splash skips the primary target, which was already hit, and friendly structures
                // except collateral objectives. Each remaining structure takes the reduced damage
                // at its nearest point.
                if (s.Dead || !s.Completed || s.Id == p.Target.Id
                    || (s.Team == p.Team && !IsCollateralObjective(w, s))
                    || s.Rect.DistanceTo(p.Pos) > p.SplashRadius) continue;
                Hit(w, p, s, s.Rect.NearestPoint(p.Pos), p.Damage * p.SplashFraction,
                    aerial: true, blocked: false, splash: true);
            }
    }

    private static void UpdateMarching(World w, Projectile p, double dt)
    {
        // The step is capped at the remaining distance, so a projectile never walks past its
        // MaxDistance.
        double step = System.Math.Min(p.Speed * dt, p.MaxDistance - p.Traveled);
        MapGrid grid = w.Map;
        V2 from = p.Pos;
        double traveled = p.Traveled;
        var walk = new TileWalk(from, p.Dir, step);
        while (walk.Next(out int x, out int y, out double t))
        {
            // The nudge places the sample just inside the entered tile. The stored position is
            // capped at the step so it never passes the end of this tick's move.
            double u = System.Math.Min(t + TileNudge, step);
            p.Pos = from + p.Dir * u;
            p.Traveled = traveled + u;
            V2 at = from + p.Dir * (t + TileNudge);

            if (!grid.InBounds(x, y)) { p.Dead = true; return; }
            int occ = w.Occupancy[grid.Index(x, y)];
            if (occ == 0) continue;
            Structure? s = w.GetStructure(occ);
            if (s == null || !s.Completed) continue;
            // Friendly structures let shots pass, except collateral objectives, which every team's
            // shots strike.
            if (s.Team == p.Team && !IsCollateralObjective(w, s)) continue;

            switch (p.Kind)
            {
                case ProjectileKind.Direct:
                    // A direct shot stops on its target, on any enemy tower in its way, or on a
                    // collateral objective; the shot is spent even if a shield absorbs it.
                    if (s.Id == p.Target.Id || s.Def.IsTower || IsCollateralObjective(w, s))
                    { p.Dead = true; Hit(w, p, s, at, p.Damage, false, blocked: s.Id != p.Target.Id); }
                    break;
                case ProjectileKind.FirstContact:
                    if (s.Id == p.ExcludeId) break;          // never its own structure
                    p.Dead = true;
                    // Pellet damage runs linearly from the near value to the far value by the
                    // fraction of range travelled. Near 3, far 1, half range gives 2. A far value
                    // of zero means flat damage.
                    double rangeFraction = p.MaxDistance <= 0
                        ? 0
                        : System.Math.Clamp(p.Traveled / p.MaxDistance, 0, 1.0);
                    double dmg = p.DamageFar > 0 ? p.Damage + (p.DamageFar - p.Damage) * rangeFraction : p.Damage;
                    Hit(w, p, s, at, dmg, false, blocked: false);
                    break;
                case ProjectileKind.Pierce:
                    // Marching visits every tile of a multi-tile footprint and continues over
                    // later ticks. The id set limits a piercing shot to one hit per structure.
                    if (!p.HitIds.Add(s.Id)) break;          // already struck this one
                    Hit(w, p, s, at, p.Damage, false, blocked: false);
                    break;
            }
            if (p.Dead) return;      // the structure stopped it
        }
        Advance(p, from, traveled, step);
        // The epsilon lets floating-point error still end the shot at its cap.
        if (p.Traveled >= p.MaxDistance - 1e-9) p.Dead = true;
    }

    internal static void Advance(Projectile p, V2 from, double traveled, double distance)
    {
        if (distance <= 0) return;
        p.Pos = from + p.Dir * distance;
        p.Traveled = traveled + distance;
    }

    /// <summary>Deal a hit to a structure: apply the damage, credit the shooter's, the tower
    /// owner's and the shield owner's statistics, queue the Impact event, and spawn the
    /// side shots of a splitting projectile.</summary>
    private static void Hit(World w, Projectile p, Structure s, V2 at, double damage, bool aerial, bool blocked,
        bool splash = false)
    {
        double hpBefore = s.Hp;
        double maxHp = s.MaxHp;
        V2? travelDir = aerial ? null : p.Dir;
        var (dealt, negated) = ApplyDamage(w, s, damage, travelDir, aerial, at);
        if (dealt > 0)
        {
            Player? pl = w.PlayerById(p.Owner);
            if (pl != null)
            {
                // Overkill is not credited: credit stops at the hp the structure had. Worth prices
                // the credit by cost share. Cost 200, max hp 100 and 25 credited gives 50.
                double credited = System.Math.Min(dealt, System.Math.Max(0, hpBefore));
                // Splitting shots carry ":split" in their visual. Keying on the part before the
                // colon credits side shots to the weapon that fired them.
                string weapon = p.Visual.Split(':')[0];
                double worth = maxHp > 0 ? w.Data.CostOf(s.Def) * credited / maxHp : 0;
                var (dmg, cost) = pl.Stats.DamageBy.GetValueOrDefault(weapon);
                pl.Stats.DamageBy[weapon] = (dmg + credited, cost + worth);
                if (splash)
                {
                    var (splashDmg, splashCost) = pl.Stats.SplashDamageBy.GetValueOrDefault(weapon);
                    pl.Stats.SplashDamageBy[weapon] = (splashDmg + credited, splashCost + worth);
                }
                if (s.Def.Category == UnitCategory.Core)
                    pl.Stats.CoreDamageBy[weapon] = pl.Stats.CoreDamageBy.GetValueOrDefault(weapon) + credited;
                var (srcDmg, srcCost) = pl.Stats.DamageByStructure.GetValueOrDefault(p.SourceId);
                pl.Stats.DamageByStructure[p.SourceId] = (srcDmg + credited, srcCost + worth);
            }
        }
        if (s.Def.IsTower && dealt > 0)
        {
            Player? tp = w.PlayerById(s.Owner);
            if (tp != null)
            {
                double taken = System.Math.Min(dealt, System.Math.Max(0, hpBefore));
                var (dmg, blockedDmg) = tp.Stats.TowerDamageBy.GetValueOrDefault(s.Def.Id);
                tp.Stats.TowerDamageBy[s.Def.Id] = (dmg + taken, blockedDmg + (blocked ? taken : 0));
                TowerCover.Record(w, p, s, tp, taken, splash);
            }
        }
        if (negated)
        {
            Player? owner = w.PlayerById(s.Owner);
            if (owner != null)
            {
                // Negated damage counts the absorbed amount up to the remaining hp. Aerial
                // immunity accumulates in the first slot and directional shield blocks in the
                // second.
                double taken = System.Math.Min(damage, System.Math.Max(0, hpBefore));
                var (immune, shielded) = owner.Stats.NegatedBy.GetValueOrDefault(s.Def.Id);
                owner.Stats.NegatedBy[s.Def.Id] = aerial ? (immune + taken, shielded) : (immune, shielded + taken);
            }
        }
        w.Events.Add(new ImpactEvent(p.Visual, at, dealt, blocked, negated, false));
        if (p.SplitOnHit)
        {
            // Side shots leave sideways from the struck tile's centre at each split depth.
            V2 tileCenter = new V2(System.Math.Floor(at.X) + 0.5, System.Math.Floor(at.Y) + 0.5);
            foreach (double depth in p.SplitDepths)
            {
                foreach (double turn in new[] { -90.0, 90.0 })
                {
                    V2 pos = tileCenter + p.Dir * depth;
                    V2 dir = p.Dir.Rotated(turn);
                    w.Projectiles.Add(new Projectile
                    {
                        Id = w.NewId(), Owner = p.Owner, Team = p.Team, Kind = ProjectileKind.FirstContact,
                        Visual = p.Visual + ":split", SourceId = p.SourceId, Pos = pos, PrevPos = pos, Dir = dir,
                        Speed = p.Speed * 0.7, MaxDistance = p.SplitRange, Damage = p.Damage * p.SplitFraction,
                        ExcludeId = s.Id,
                    });
                    w.Events.Add(new ShotEvent(s.Id, p.Visual + ":split", pos, dir));
                }
            }
        }
    }

    /// <summary>Apply damage to a structure, honoring its shield.
    /// Returns (damage that reached it, whether its shield absorbed it).</summary>
    public static (double dealt, bool negated) ApplyDamage(World w, Structure s,
        double damage, V2? travelDir = null, bool aerial = false, V2? at = null)
    {
        // Dead or unfinished structures take nothing and report no negation.
        if (s.Dead || !s.Completed) return (0, false);
        // Aerial-immune structures report the whole hit as negated.
        if (aerial && s.Def.ImmuneToAerial) return (0, true);
        if (!aerial && travelDir != null)
        {
            V2 dir = travelDir.Value;
            RectD r = s.Rect;
            // Steps back by the rect's width plus height plus two, which always puts the point
            // outside the rect whatever the direction. A 2×2 footprint steps back 6. The shield
            // test can then find the face the hit entered through.
            V2 from = (at ?? r.Center) - dir * (r.X1 - r.X0 + r.Y1 - r.Y0 + 2);   // a point upstream, off the rect
            if (ShieldStops(s.Def, s.Facing, r, from, dir)) return (0, true);
        }
        s.Hp -= damage;
        if (s.Hp <= 0) DestroyStructure(w, s, scavenge: true);
        return (damage, false);
    }

    /// <summary>A directional shield stops hits that enter the rect through the face it
    /// faces; when no entry face is found, it stops shots arriving within 45° of its facing.</summary>
    public static bool ShieldStops(UnitDef def, Facing facing, RectD rect, V2 from, V2 dir)
    {
        if (!def.DirectionalShield) return false;
        Facing? entry = rect.EntryFace(from, dir);
        return entry.HasValue
            ? entry.Value == facing
            : (-dir).Dot(FacingExt.Dir(facing)) >= System.Math.Sqrt(0.5) - TileNudge;
    }

    /// <summary>Destroy a structure: clear its footprint, leave rubble, and when scavenged
    /// return part of its cost as flux to its owner. Losing a core eliminates the player.</summary>
    public static void DestroyStructure(World w, Structure s, bool scavenge = false)
    {
        // The guard keeps a second destruction from paying flux or eliminating the owner again.
        if (s.Dead) return;
        Player owner = w.PlayerById(s.Owner);
        // The refund is cost times the scavenge fraction: cost 200 at 0.25 returns 50. An
        // unscavenged removal pays nothing and does not count as a unit lost.
        double gained = scavenge ? w.Data.CostOf(s.Def) * w.Data.Balance.Economy.ScavengeFraction : 0;
        owner.Flux += gained;
        if (scavenge) { owner.Stats.FluxGained += gained; owner.Stats.UnitsLost++; }

        w.RemoveStructure(s);
        w.Rubble.Add(new Rubble { Id = s.Id, X = s.X, Y = s.Y, Size = s.Size, TimeLeft = w.Data.Balance.Economy.RubbleSeconds });
        w.Events.Add(new StructureDestroyedEvent(s.Id, s.Owner, s.Def.Id, s.X, s.Y, s.Size, gained, scavenge));

        // Losing a core eliminates the owner only once.
        if (s.Def.Category == UnitCategory.Core && !owner.Eliminated)
        {
            owner.Eliminated = true;
            owner.Stats.EliminatedAt = w.Time;
            w.Events.Add(new PlayerEliminatedEvent(owner.Id));
            TeamRules.PassOnNodejacks(w, owner);
        }

        // A dying nodejack removes its node once the node holds no more than the pad's cost.
        if (s.Def.Role == InfraRole.Nodejack)
        {
            ResourceNode? node = w.GetNode(s.NodeId);
            if (node != null && node.Amount <= w.Data.CostOf(s.Def)) w.RemoveNode(node);
        }
    }
}
