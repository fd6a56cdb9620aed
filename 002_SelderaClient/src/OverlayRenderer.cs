/*
 * Collects triangles into parallel vertex and colour lists, and End rebuilds one ImmediateMesh
 * surface from them, so each redraw is Begin, then shape calls, then End. Every shape ends in Tri,
 * directly or through Quad and Line. Tri places 2D map points (X, Y) at world (X, height, Y) at a
 * fixed small height plus an optional lift, and scales alpha by Opacity. UnitGeometry and
 * IslandOutline build these primitives into plates for a unit's influence, shield and weapon
 * reach, and for one island's tiles.
 */
using System;
using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>
/// Immediate-mode vector overlay on the ground plane: triangle quads with vertex colours. Used for
/// the influence plate, the weapon stencil, build/marquee cues and island emphasis. Drawn lifted a
/// hair above the terrain and depth-tested so the relief occludes back-facing edges.
/// </summary>
public partial class OverlayRenderer : Node3D
{
    /// <summary>
    /// Applied inside Tri as each triangle is queued, so a change only shows on shapes drawn after
    /// it.
    /// </summary>
    public float Opacity { get; set; } = 1f;
    /// <summary>
    /// Base height of every vertex above the ground plane; Line adds 0.005 by default so edges sit
    /// just above fills drawn at the same place.
    /// </summary>
    private const float Y = 0.06f;

    private ImmediateMesh _mesh = null!;
    private StandardMaterial3D _mat = null!;
    /// <summary>
    /// Kept the same length: Tri appends three entries to each list and End pairs them by index.
    /// </summary>
    private readonly List<Vector3> _verts = [];
    private readonly List<Color> _colors = [];

    public override void _Ready()
    {
        _mesh = new ImmediateMesh();
        // Unshaded, alpha-blended and coloured per vertex. Culling is off so either winding shows,
        // and depth testing stays on.
        _mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = false,
            RenderPriority = 10,
        };
        // _mesh is only created here, so End needs _Ready to have run first.
        AddChild(new MeshInstance3D { Mesh = _mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
    }

    public void Begin() { _verts.Clear(); _colors.Clear(); }

    public void End()
    {
        // Surfaces are cleared before the empty check, so an empty batch erases the previous
        // overlay instead of leaving it on screen.
        _mesh.ClearSurfaces();
        if (_verts.Count == 0) return;
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, _mat);
        for (int i = 0; i < _verts.Count; i++)
        {
            // The colour must be set before each vertex, because SurfaceSetColor applies to the
            // next vertex added.
            _mesh.SurfaceSetColor(_colors[i]);
            _mesh.SurfaceAddVertex(_verts[i]);
        }
        _mesh.SurfaceEnd();
    }

    /// <summary>
    /// For example, (3, 5) with lift 0 becomes (3, 0.06, 5).
    /// </summary>
    private static Vector3 P(V2 p, float lift = 0f) => new((float)p.X, Y + lift, (float)p.Y);

    private void Tri(Vector3 a, Vector3 b, Vector3 c, Color col)
    {
        col.A *= Opacity;
        _verts.Add(a); _verts.Add(b); _verts.Add(c);
        _colors.Add(col); _colors.Add(col); _colors.Add(col);
    }

    /// <summary>
    /// Splits the corners into triangles a-b-c and a-c-d, so the four points must be given in order
    /// around the edge.
    /// </summary>
    public void Quad(V2 a, V2 b, V2 c, V2 d, Color col, float lift = 0f)
    {
        Tri(P(a, lift), P(b, lift), P(c, lift), col);
        Tri(P(a, lift), P(c, lift), P(d, lift), col);
    }

    public void FillRect(RectD r, Color col, float lift = 0f) =>
        Quad(new V2(r.X0, r.Y0), new V2(r.X1, r.Y0), new V2(r.X1, r.Y1), new V2(r.X0, r.Y1), col, lift);

    public void Line(V2 a, V2 b, float width, Color col, float lift = 0.005f)
    {
        // Pushes both endpoints sideways by half the width. For example, a=(0,0), b=(4,0) and
        // width 0.2 give d=(1,0) and n=(0,0.1), so the quad spans y from -0.1 to 0.1.
        var d = (b - a).Normalized();
        var n = new V2(-d.Y, d.X) * (width * 0.5);
        Quad(a + n, b + n, b - n, a - n, col, lift);
    }

    public void RectOutline(RectD r, float width, Color col)
    {
        var a = new V2(r.X0, r.Y0); var b = new V2(r.X1, r.Y0);
        var c = new V2(r.X1, r.Y1); var d = new V2(r.X0, r.Y1);
        Line(a, b, width, col); Line(b, c, width, col); Line(c, d, width, col); Line(d, a, width, col);
    }

    /// <summary>
    /// Builds the circle from straight chords, each drawn as a Line; with dashed set, odd segments
    /// are skipped, so half the chords appear.
    /// </summary>
    public void Circle(V2 c, double r, float width, Color col, int segments = 64, bool dashed = false)
    {
        for (int i = 0; i < segments; i++)
        {
            if (dashed && (i % 2) == 1) continue;
            double t0 = Mathf.Tau * i / segments, t1 = Mathf.Tau * (i + 1) / segments;
            var p0 = c + new V2(Math.Cos(t0), Math.Sin(t0)) * r;
            var p1 = c + new V2(Math.Cos(t1), Math.Sin(t1)) * r;
            Line(p0, p1, width, col);
        }
    }

    /// <summary>
    /// A fan of triangles around the centre at lift 0, which keeps Circle edges above it.
    /// </summary>
    public void Disc(V2 c, double r, Color col, int segments = 64)
    {
        for (int i = 0; i < segments; i++)
        {
            double t0 = Mathf.Tau * i / segments, t1 = Mathf.Tau * (i + 1) / segments;
            Tri(P(c), P(c + new V2(Math.Cos(t0), Math.Sin(t0)) * r), P(c + new V2(Math.Cos(t1), Math.Sin(t1)) * r), col);
        }
    }

    /// <summary>
    /// Each segment is a quad between the inner and outer radius, so nothing is drawn inside rIn.
    /// </summary>
    public void Ring(V2 c, double rIn, double rOut, Color col, int segments = 64)
    {
        for (int i = 0; i < segments; i++)
        {
            double t0 = Mathf.Tau * i / segments, t1 = Mathf.Tau * (i + 1) / segments;
            var d0 = new V2(Math.Cos(t0), Math.Sin(t0)); var d1 = new V2(Math.Cos(t1), Math.Sin(t1));
            Quad(c + d0 * rIn, c + d0 * rOut, c + d1 * rOut, c + d1 * rIn, col);
        }
    }

    public void Sector(V2 c, V2 dir, double halfDeg, double rMin, double rMax, Color fill, Color edge, float edgeWidth = 0.12f)
    {
        // About one segment per 3 of half-angle, with at least 8; halfDeg 45 gives 15 segments,
        // each spanning 6, from -45 to +45 around dir.
        int n = Math.Max(8, (int)(halfDeg / 3.0));
        for (int i = 0; i < n; i++)
        {
            double a0 = -halfDeg + (2 * halfDeg) * i / n, a1 = -halfDeg + (2 * halfDeg) * (i + 1) / n;
            var d0 = dir.Rotated(a0); var d1 = dir.Rotated(a1);
            Quad(c + d0 * rMin, c + d0 * rMax, c + d1 * rMax, c + d1 * rMin, fill);
            Line(c + d0 * rMax, c + d1 * rMax, edgeWidth, edge);
            // The inner arc is skipped when rMin is 0, since it would shrink to the centre point.
            if (rMin > 0) Line(c + d0 * rMin, c + d1 * rMin, edgeWidth, edge);
        }
        // The two straight sides close the sector from rMin to rMax.
        Line(c + dir.Rotated(-halfDeg) * rMin, c + dir.Rotated(-halfDeg) * rMax, edgeWidth, edge);
        Line(c + dir.Rotated(halfDeg) * rMin, c + dir.Rotated(halfDeg) * rMax, edgeWidth, edge);
    }

    public void Strip(V2 c, Facing f, double range, Color fill, Color edge)
    {
        var d = f.Dir();
        // n is half a tile either side, so the strip is one tile wide and runs range out from the
        // centre along the facing.
        var n = new V2(-d.Y, d.X) * 0.5;
        var far = c + d * range;
        Quad(c + n, far + n, far - n, c - n, fill);
        Line(c + n, far + n, 0.08f, edge);
        Line(c - n, far - n, 0.08f, edge);
        Line(far + n, far - n, 0.14f, edge);
        Line(c, far, 0.05f, edge * new Color(1, 1, 1, 0.8f));
    }

    /// Everything a placed unit defends or threatens, for its influence / edit / selected plate.
    public void UnitGeometry(GameData data, UnitDef def, int x, int y, Facing facing, Color tint)
    {
        var c = Influence.FootprintCenter(x, y, def.Footprint);
        // Non-rotatable units are always drawn facing North, so their shield and arc shapes never
        // turn.
        if (!def.Rotatable) facing = Facing.North;
        var fill = new Color(tint, 0.10f); var edge = new Color(tint, 0.85f);

        // Supported terrain: a faint plate the unit stands on.
        if (def.InfluenceRange > 0)
        {
            double r = data.Tiles(def.InfluenceRange);
            var el = Palette.ElementColor(def.Element);
            Disc(c, r, new Color(el, 0.06f));
            Circle(c, r, 0.14f, new Color(el, 0.75f));
        }

        // Directional shield: a heavy bar on the covered side.
        if (def.DirectionalShield)
        {
            var d = facing.Dir(); var n = new V2(-d.Y, d.X);
            double half = def.Footprint * 0.5;
            // The bar sits 0.15 beyond the footprint edge and is as wide as the footprint. With
            // footprint 2, it is 1.15 out from the centre and spans ±1 sideways, and a stub runs
            // from 1 to 2.5.
            var p = c + d * (half + 0.15);
            Line(p + n * half, p - n * half, 0.35f, new Color(Palette.Air, 0.95f));
            Line(c + d * half, c + d * (half + 1.5), 0.08f, new Color(Palette.Air, 0.7f));
        }

        var w = def.Weapon;
        if (w == null) return;
        double range = data.Tiles(w.Range), minRange = data.Tiles(w.MinRange);
        double airRange = data.Tiles(w.RangeVsAir);

        // Extended anti-air reach, drawn beneath the main arc.
        if (w.AntiAir && airRange > range)
        {
            var fill0 = new Color(Palette.Air, 0.07f); var edge0 = new Color(Palette.Air, 0.8f);
            if (w.Geometry == Geometry.Omni) { Ring(c, range, airRange, fill0); Circle(c, airRange, 0.12f, edge0, 96, true); }
            else if (w.Geometry == Geometry.Arc) Sector(c, facing.Dir(), w.ArcDegrees * 0.5, range, airRange, fill0, edge0, 0.08f);
        }

        switch (w.Geometry)
        {
            case Geometry.Omni:
                Disc(c, range, fill); Circle(c, range, 0.12f, edge);
                break;
            case Geometry.Arc:
                Sector(c, facing.Dir(), w.ArcDegrees * 0.5, minRange, range, fill, edge);
                break;
            case Geometry.Line:
                Strip(c, facing, range, fill, edge);
                break;
            case Geometry.Cross:
                // Casts 0 to 3 to Facing, drawing one strip for each of the first four Facing
                // values.
                for (int i = 0; i < 4; i++) Strip(c, (Facing)i, range, fill, edge);
                break;
            case Geometry.Fan:
                // A faint sector fill, then one spoke from the centre for each FanAngles entry,
                // rotated from the facing.
                Sector(c, facing.Dir(), w.ArcDegrees * 0.5, 0, range, new Color(tint, 0.05f), new Color(tint, 0.35f), Y);
                foreach (double ang in w.FanAngles)
                    Line(c, c + facing.Dir().Rotated(ang) * range, 0.12f, edge);
                break;
        }
    }

    public void IslandOutline(MapGrid map, int island, Color col, float width = 0.18f)
    {
        // A negative island draws nothing.
        if (island < 0) return;
        var fill = new Color(col, 0.07f);
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                if (map.Island(x, y) != island) continue;
                // Each tile of the island gets a faint fill. A border line is added on each side
                // whose neighbouring tile has a different island value, so only the island's
                // boundary edges are drawn.
                FillRect(new RectD(x, y, x + 1, y + 1), fill);
                if (map.Island(x, y - 1) != island) Line(new V2(x, y), new V2(x + 1, y), width, col);
                if (map.Island(x, y + 1) != island) Line(new V2(x, y + 1), new V2(x + 1, y + 1), width, col);
                if (map.Island(x - 1, y) != island) Line(new V2(x, y), new V2(x, y + 1), width, col);
                if (map.Island(x + 1, y) != island) Line(new V2(x + 1, y), new V2(x + 1, y + 1), width, col);
            }
    }
}
