using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// Ground subtree: the land body under a shader-driven water plane at WaterLevel.
/// World coords match sim coords: x = sim.x, z = sim.y.
public static partial class TerrainBuilder
{
    public const float CliffDepth = 2.6f;
    public const float WaterLevel = -1.1f;

    public static Node3D Build(MapGrid map)
    {
        var terrain = new Node3D { Name = "Terrain" };
        terrain.AddChild(BuildLand(map));
        terrain.AddChild(BuildWater(map));
        return terrain;
    }

    // ---- land ---------------------------------------------------------------

    /// Flat tile tops at y = 0 in a two-tone checker, with a wall on every edge that faces water
    /// or the map border.
    private static MeshInstance3D BuildLand(MapGrid map)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                if (!map.IsLand(x, y)) continue;
                Vector3 a = new(x, 0, y), b = new(x + 1, 0, y), c = new(x + 1, 0, y + 1), d = new(x, 0, y + 1);
                Quad(st, a, b, c, d, Vector3.Up, (x + y) % 2 == 0 ? Palette.LandTop : Palette.LandTopAlt);
                // Sim y runs along world +z, so the tile above (y - 1) lies toward Forward (-z).
                if (!map.IsLand(x, y - 1)) Wall(st, a, b, Vector3.Forward);
                if (!map.IsLand(x, y + 1)) Wall(st, d, c, Vector3.Back);
                if (!map.IsLand(x - 1, y)) Wall(st, a, d, Vector3.Left);
                if (!map.IsLand(x + 1, y)) Wall(st, b, c, Vector3.Right);
            }
        return new MeshInstance3D
        {
            Name = "Land",
            Mesh = st.Commit(),
            MaterialOverride = new StandardMaterial3D { VertexColorUseAsAlbedo = true },
        };
    }

    // ---- side walls -------------------------------------------------------

    /// Skirt along edge a→b: a quad down to CliffDepth, facing `normal`.
    private static void Wall(SurfaceTool st, Vector3 a, Vector3 b, Vector3 normal)
    {
        // Each bottom corner sits CliffDepth straight below its top corner.
        var bot = new Vector3(0, -CliffDepth, 0);
        Quad(st, a, b, b + bot, a + bot, normal, Palette.Cliff);
    }

    /// Quad p0→p1→p2→p3, wound clockwise as seen from `normal`.
    private static void Quad(SurfaceTool st, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
                             Vector3 normal, Color c)
    {
        // If the winding faces along the normal, swapping p1 and p3 reverses it, so callers may
        // pass corners in either order.
        if ((p1 - p0).Cross(p2 - p0).Dot(normal) > 0)
            (p1, p3) = (p3, p1);
        // Two triangles, p0-p1-p2 and p0-p2-p3, all vertices sharing one normal and colour for
        // flat shading.
        foreach (var v in new[] { p0, p1, p2, p0, p2, p3 })
        {
            st.SetNormal(normal); st.SetColor(c); st.AddVertex(v);
        }
    }

    // ---- water ---------------------------------------------------------------

    private static MeshInstance3D BuildWater(MapGrid map)
    {
        // The plane extends 80 units past every map edge so water fills the view beyond the land.
        var plane = new PlaneMesh { Size = new Vector2(map.Width + 160, map.Height + 160) };
        var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/water.gdshader") };
        mat.SetShaderParameter("map_size", new Vector2(map.Width, map.Height));
        plane.Material = mat;
        var mi = new MeshInstance3D
        {
            Name = "Water",
            Mesh = plane,
            // Centred on the map: world x = sim.x, z = sim.y.
            Position = new Vector3(map.Width * 0.5f, WaterLevel, map.Height * 0.5f),
        };
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return mi;
    }
}
