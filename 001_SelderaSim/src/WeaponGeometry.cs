using System;
using System.Collections.Generic;

namespace Seldera.Sim;

/// <summary>
/// Whether a weapon can reach a target, and where its shot goes. Test answers the first
/// question, Aim the second.
/// </summary>
public static class WeaponGeometry
{
    /// <summary>
    /// Half the width of the slab a Line shot sweeps, either side of its path.
    /// </summary>
    private const double LineHalfWidth = 0.5;

    /// <summary>
    /// Tests a structure's own weapon from its centre and facing, with ranges in tiles.
    /// </summary>
    public static double? Test(World w, Structure s, WeaponDef wd, RectD target) =>
        Test(s.Center, s.Facing, wd, w.Data.Tiles(wd.Range), w.Data.Tiles(wd.MinRange), target,
            out _);

    /// <summary>
    /// The sim's weapon-reachability test. Arc and Fan are aim-point tests, not footprint
    /// overlaps: whether a tile centre in the footprint falls in the forward cone, and how far to
    /// the nearest such point.
    /// </summary>
    public static double? Test(V2 c, Facing facing, WeaponDef wd, double range, double minRange,
        RectD t, out Facing hitDir)
    {
        hitDir = facing;
        double d = t.DistanceTo(c);
        // The footprint's nearest distance rules out-of-range targets out for every geometry
        // before the shape test.
        if (d > range) return null;
        // These skip the check below because Aim applies minRange to each tile centre itself.
        if (wd.Geometry is Geometry.Arc or Geometry.Fan)
            return Aim(c, facing, wd, range, t, minRange) is { } p ? V2.Distance(c, p) : null;
        if (d < minRange) return null;
        switch (wd.Geometry)
        {
            case Geometry.Omni: return d;
            case Geometry.Line: return LineDistance(c, facing, range, t);
            case Geometry.Cross:
            {
                double? best = null;
                for (int i = 0; i < 4; i++)
                {
                    var f = (Facing)i;
                    var hit = LineDistance(c, f, range, t);
                    // A tie keeps the earlier facing, and hitDir reports whichever facing won.
                    if (hit is { } h && (best is not { } b || h < b)) { best = h; hitDir = f; }
                }
                return best;
            }
            default: return null;
        }
    }

    /// <summary>
    /// Where the shot's point goes: for an arc or fan, the nearest tile centre inside the cone;
    /// otherwise the footprint's nearest tile centre, or, with a dead band, the nearest tile
    /// centre outside it.
    /// </summary>
    public static V2? Aim(V2 c, Facing facing, WeaponDef wd, double range, RectD t,
        double minRange = 0)
    {
        bool conic = wd.Geometry is Geometry.Arc or Geometry.Fan;
        if (!conic && minRange <= 0)
        {
            V2 centre = t.NearestTileCenter(c);
            // The 1e-9 slack lets a centre lying exactly at range count as reachable.
            return V2.Distance(c, centre) <= range + 1e-9 ? centre : null;
        }
        V2 dir = facing.Dir();
        double half = wd.ArcDegrees * 0.5;
        double bestD = double.MaxValue;
        V2? best = null;
        // Walks whole tile cells; bounds are truncated to int. For a rect from (2,3) to (4,4) the
        // centres are (2.5,3.5) and (3.5,3.5).
        for (int ty = (int)t.Y0; ty < (int)t.Y1; ty++)
        for (int tx = (int)t.X0; tx < (int)t.X1; tx++)
        {
            var p = new V2(tx + 0.5, ty + 0.5);
            double d = V2.Distance(c, p);
            // Using >= keeps the first equal-distance centre in row-major order.
            if (d > range + 1e-9 || d < minRange - 1e-9 || d >= bestD) continue;
            if (conic && !InArc(c, dir, half, p)) continue;
            bestD = d; best = p;
        }
        return best;
    }

    /// <summary>
    /// The reach test for a point that is not a structure's footprint, such as a flyer's
    /// position. Range is the weapon's vs-air range; only Omni and Arc weapons can reach a point.
    /// </summary>
    public static double? TestPoint(World w, Structure s, WeaponDef wd, V2 p)
    {
        V2 c = s.Center;
        double d = V2.Distance(c, p);
        // Range is the vs-air range, but the dead band is still the ground MinRange.
        if (d > w.Data.Tiles(wd.RangeVsAir) || d < w.Data.Tiles(wd.MinRange)) return null;
        return wd.Geometry switch
        {
            Geometry.Omni => d,
            Geometry.Arc => InArc(c, s.Facing.Dir(), wd.ArcDegrees * 0.5, p) ? d : null,
            _ => null,
        };
    }

    /// <summary>
    /// The distance along a Line or Cross sweep to where a <paramref name="range"/>-long segment
    /// from the shooter crosses the target, or null when it misses.
    /// </summary>
    public static double? LineDistance(V2 c, Facing f, double range, RectD t)
    {
        // right is fd turned a quarter; facing (1,0) gives right (0,1).
        V2 fd = f.Dir(), right = new(-fd.Y, fd.X);
        double fMin = double.MaxValue, fMax = double.MinValue;
        double rMin = double.MaxValue, rMax = double.MinValue;
        foreach (var corner in Corners(t))
        {
            V2 d = corner - c;
            double a = d.Dot(fd), b = d.Dot(right);
            fMin = Math.Min(fMin, a); fMax = Math.Max(fMax, a);
            rMin = Math.Min(rMin, b); rMax = Math.Max(rMax, b);
        }
        // The footprint must overlap the open band (-0.5, 0.5) across the path; an edge just
        // touching it misses.
        if (rMin >= LineHalfWidth || rMax <= -LineHalfWidth) return null;
        if (fMax <= 0 || fMin > range) return null;
        // Clamped to 0 when the footprint starts behind or at the shooter. Shooter (0,0) facing
        // (1,0), rect x 3..4, y -0.2..0.8: returns 3.
        return Math.Max(0, fMin);
    }

    public static bool InArc(V2 c, V2 dir, double halfDegrees, V2 p)
    {
        V2 to = p - c;
        double len = to.Length;
        // A point on the shooter's centre counts as inside any arc.
        if (len < 1e-9) return true;
        // Compares cosines: a 45° half-arc needs ≥ 0.707, so a point 60° off (0.5) fails.
        return to.Dot(dir) / len >= Math.Cos(halfDegrees * Math.PI / 180) - 1e-9;
    }

    private static IEnumerable<V2> Corners(RectD t)
    {
        yield return new V2(t.X0, t.Y0); yield return new V2(t.X1, t.Y0);
        yield return new V2(t.X0, t.Y1); yield return new V2(t.X1, t.Y1);
    }
}
