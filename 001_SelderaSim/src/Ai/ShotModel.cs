namespace Seldera.Sim.Ai;

/// <summary>Whether a shot reaches its target or is stopped first by a shield or a blocking structure.</summary>
public static class ShotModel
{
    public static bool Damages(World w, int team, V2 from, Facing facing, WeaponDef wd,
        double range, double minRange, Structure target, bool plan = false)
    {
        if (ShotDir(from, facing, wd, range, minRange, target.Rect) is not { } dir) return false;
        // Launcher shots ignore shields and blockers. Only aerial immunity on the target stops
        // them.
        if (wd.Mode == WeaponMode.Launcher) return !target.Def.ImmuneToAerial;
        return !Shielded(target, from, dir) && !Blocked(w, team, from, dir, wd, target.Rect, target.Id, plan);
    }

    public static bool Blocked(World w, int team, V2 from, V2 dir, WeaponDef wd,
        RectD target, int targetId = 0, bool plan = false)
        => wd.Mode is not (WeaponMode.Pierce or WeaponMode.Launcher)
            && BlockerBefore(w, team, from, dir, target, targetId, plan,
                            anyStructure: wd.Mode == WeaponMode.Volley) is not null;

    /// <summary>Direction of a shot at the target: the facing reported by the overlap test for
    /// directional and cone weapons, otherwise towards the aim point or the tile centre of the
    /// target nearest the attacker.</summary>
    public static V2? ShotDir(V2 from, Facing facing, WeaponDef wd,
        double range, double minRange, RectD target)
    {
        if (WeaponGeometry.Test(from, facing, wd, range, minRange, target, out var hit) is not { } d) return null;
        if (wd.Geometry is Geometry.Line or Geometry.Cross)
            return FacingExt.Dir(hit);
        // Falls back to the target tile nearest the attacker when the weapon reports no aim point.
        var aim = WeaponGeometry.Aim(from, facing, wd, range, target) ?? target.NearestTileCenter(from);
        return (aim - from).Normalized();
    }

    /// <summary>Where the shot first meets the target: the solid edge the line enters, or
    /// the nearest point of its footprint otherwise.</summary>
    public static V2 Entry(V2 from, V2 dir, RectD target)
        => target.SolidEnter(from, dir) is { } d ? from + dir * d : target.NearestPoint(from);

    public static bool TowerWouldStop(V2 from, Facing facing, WeaponDef wd,
        double range, double minRange, Structure target, RectD tower)
        => TowerWouldStop(from, facing, wd, range, minRange, target.Rect, tower);

    /// <summary>Would a tower occupying <paramref name="tower"/> intercept a shot from
    /// <paramref name="from"/> with the given geometry? Piercing and launcher shots are never stopped.</summary>
    public static bool TowerWouldStop(V2 from, Facing facing, WeaponDef wd,
        double range, double minRange, RectD target, RectD tower)
    {
        if (wd.Mode is WeaponMode.Pierce or WeaponMode.Launcher) return false;
        if (ShotDir(from, facing, wd, range, minRange, target) is not { } dir) return false;

        // Walk only as far as the target.
        var walk = new TileWalk(from, dir, target.DistanceTo(from));
        while (walk.Next(out int cx, out int cy, out _))
            if (tower.Contains(new V2(cx + 0.5, cy + 0.5))) return true;
        return false;
    }

    public static bool Shielded(Structure target, V2 from, V2 dir)
        => FacesShield(target.Def, target.Facing, target.Rect, from, dir);

    public static bool FacesShield(UnitDef def, Facing facing, RectD rect, V2 from, V2 dir)
        => Combat.ShieldStops(def, facing, rect, from, dir);

    public static Structure? Blocker(World w, int team, V2 from, V2 dir, Structure target,
        bool plan = false, bool anyStructure = false)
        => BlockerBefore(w, team, from, dir, target.Rect, target.Id, plan, anyStructure);

    public static Structure? BlockerBefore(World w, int team, V2 from, V2 dir, RectD target,
        int targetId, bool plan, bool anyStructure)
    {
        var map = w.Map;
        // The walk runs one tile past the target distance so that the tile holding the target's
        // edge is still reached.
        var walk = new TileWalk(from, dir, target.DistanceTo(from) + 1);
        while (walk.Next(out int cx, out int cy, out _))
        {
            // Reaching the target before any blocker means the shot gets through.
            if (target.Contains(new V2(cx + 0.5, cy + 0.5))) return null;
            // Leaving the map with no blocker found counts as unblocked.
            if (!map.InBounds(cx, cy)) return null;
            int occ = w.Occupancy[map.Index(cx, cy)];
            // Empty tiles are skipped. A tile occupied by the target itself also ends the walk
            // unblocked.
            if (occ == 0 || occ == targetId) { if (occ != 0) return null; continue; }
            var other = w.GetStructure(occ);
            // The shooter's own team never blocks, and dead structures never do. Unfinished
            // structures count only in plan mode.
            if (other != null && other.Team != team && (other.Completed || plan)
                && !other.Dead && (anyStructure || other.Def.IsTower))
                return other;
        }
        return null;
    }
}
