using System;
using System.Runtime.InteropServices;

namespace Seldera.Sim;

/// <summary>Plain 2-vector. World units are tiles.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct V2(double X, double Y)
{
    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);
    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);
    public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);
    public static V2 operator -(V2 a) => new(-a.X, -a.Y);

    public double Length => Math.Sqrt(X * X + Y * Y);
    public double LengthSq => X * X + Y * Y;
    public double Dot(V2 o) => X * o.X + Y * o.Y;

    public V2 Normalized()
    {
        double l = Length;
        // Vectors shorter than 1e-9 come back as zero rather than dividing by a near-zero length.
        return l < 1e-9 ? new V2(0, 0) : new V2(X / l, Y / l);
    }

    /// <summary>Degrees, clockwise on screen (Y down).</summary>
    public V2 Rotated(double degrees)
    {
        // With Y down, positive degrees turn clockwise on screen: East (1,0) rotated 90 gives
        // (0,1), which is South.
        double r = degrees * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
        return new V2(X * c - Y * s, X * s + Y * c);
    }

    public static double Distance(V2 a, V2 b) => (a - b).Length;
}

/// <summary>
/// Axis-aligned rect in tile units, half-open: [X0,X1) × [Y0,Y1).
/// </summary>
public readonly record struct RectD(double X0, double Y0, double X1, double Y1)
{
    public V2 Center => new((X0 + X1) * 0.5, (Y0 + Y1) * 0.5);

    /// <summary>Closest point of the closed rect to p.</summary>
    public V2 NearestPoint(V2 p) => new(Math.Clamp(p.X, X0, X1), Math.Clamp(p.Y, Y0, Y1));
    /// <summary>
    /// Zero for points inside or on the edge, because NearestPoint clamps to the closed rect.
    /// </summary>
    public double DistanceTo(V2 p) => V2.Distance(p, NearestPoint(p));

    /// <summary>Centre of the rect's tile that contains p, clamped into the rect.</summary>
    public V2 NearestTileCenter(V2 p) => new(
        X0 + Math.Clamp(Math.Floor(p.X - X0), 0, Math.Max(0, (X1 - X0) - 1)) + 0.5,
        Y0 + Math.Clamp(Math.Floor(p.Y - Y0), 0, Math.Max(0, (Y1 - Y0) - 1)) + 0.5);
    /// <summary>
    /// Example: for rect (0,0)-(3,3) and p (5,1) the tile is clamped to (2,1), whose centre is
    /// (2.5,1.5).
    /// </summary>
    public double TileCenterDistanceTo(V2 p) => V2.Distance(p, NearestTileCenter(p));

    /// <summary>
    /// Half-open, unlike NearestPoint: a point exactly on X1 or Y1 is outside.
    /// </summary>
    public bool Contains(V2 p) => p.X >= X0 && p.X < X1 && p.Y >= Y0 && p.Y < Y1;
    /// <summary>
    /// Strict comparisons, so rects that only share an edge do not overlap.
    /// </summary>
    public bool Overlaps(RectD o) => X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1;

    /// <summary>Slab test from an external point. Smallest non-negative t where the ray is inside; null on miss.</summary>
    public double? RayEnter(V2 origin, V2 dir)
    {
        // Start with an unbounded interval; each slab can only narrow it.
        double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
        if (!Slab(origin.X, dir.X, X0, X1, ref tMin, ref tMax)) return null;
        if (!Slab(origin.Y, dir.Y, Y0, Y1, ref tMin, ref tMax)) return null;
        if (tMax < 0) return null;   // rect is behind the ray
        // Clamped at 0, so an origin already inside the rect reports 0.
        return Math.Max(0, tMin);
    }

    /// <summary>
    /// Distance along the ray to the first tile of the rect that the <see cref="TileWalk"/> from the ray's entry
    /// point touches; null on miss.
    /// </summary>
    public double? SolidEnter(V2 origin, V2 dir)
    {
        // The walk starts at the entry point, so tiles before the rect are never visited.
        if (RayEnter(origin, dir) is not double tIn) return null;
        // Width plus height is at least the rect's diagonal, which is enough to cross it in any
        // direction.
        var walk = new TileWalk(origin + dir * tIn, dir, (X1 - X0) + (Y1 - Y0));
        // Tiles are tested by centre because the entry point can floor to a tile just outside the
        // rect, such as on its X1 or Y1 face.
        while (walk.Next(out int x, out int y, out double at))
            if (Contains(new V2(x + 0.5, y + 0.5)))
                return tIn + at;
        // Null when the walk runs out of length without touching a tile inside.
        return null;
    }

    /// <summary>
    /// Which face a ray from outside the rect enters through. Null when the origin is inside, on a miss, when the
    /// ray starts on the rect's edge, or when it enters exactly through a corner.
    /// </summary>
    public Facing? EntryFace(V2 origin, V2 dir)
    {
        // Requires an entry distance strictly above 0; null and 0, an origin on the edge, both
        // give null.
        if (Contains(origin) || RayEnter(origin, dir) is not > 0) return null;
        // Ray parameter at each axis's near face; the later of the two is the face the ray enters through.
        double enterX = dir.X > 0 ? (X0 - origin.X) / dir.X : dir.X < 0 ? (X1 - origin.X) / dir.X : double.NegativeInfinity;
        // A parallel axis is -inf and never wins.
        double enterY = dir.Y > 0 ? (Y0 - origin.Y) / dir.Y : dir.Y < 0 ? (Y1 - origin.Y) / dir.Y : double.NegativeInfinity;
        // Equal parameters mean the ray enters exactly through a corner, so no single face is
        // reported.
        if (Math.Abs(enterX - enterY) < 1e-9) return null;
        // A later X crossing going right hits X0, the West face, or X1 (East) going left.
        // Otherwise, with Y down, going down hits Y0 (North) and going up hits Y1 (South).
        return enterX > enterY ? (dir.X > 0 ? Facing.West : Facing.East) : (dir.Y > 0 ? Facing.North : Facing.South);
    }

    // Standard slab clip: intersect the ray's [tMin,tMax] with one axis's band. tMin/tMax carry across axes.
    private static bool Slab(double o, double d, double lo, double hi, ref double tMin, ref double tMax)
    {
        if (Math.Abs(d) < 1e-12) return o >= lo && o <= hi;   // parallel ray: in or out for all t
        double ta = (lo - o) / d, tb = (hi - o) / d;
        // For negative d the low face is the far one; swapping keeps ta as the near crossing.
        if (ta > tb) (ta, tb) = (tb, ta);
        tMin = Math.Max(tMin, ta);
        tMax = Math.Min(tMax, tb);
        // An empty interval means this axis and the earlier ones never overlap along the ray.
        return tMin <= tMax;
    }
}
