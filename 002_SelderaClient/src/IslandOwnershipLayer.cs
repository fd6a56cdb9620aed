using Godot;
using System.Collections.Generic;
using System.Linq;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>Per-island ownership tint. Each island with controllers gets a faint wash in their
/// averaged colour and a coloured boundary stroke; two or more controllers alternate as dashes
/// along the coast. The mesh is rebuilt only when the controller signature changes.</summary>
public partial class IslandOwnershipLayer : Node3D
{
    GameSession _session = null!;
    MeshInstance3D _mesh = null!;
    StandardMaterial3D _mat = null!;
    string _signature = "";

    // Readability tuning.
    public static float FillAlpha = 0.03f; // near-invisible tint
    public static float EdgeAlpha = 0.9f; // inner frame
    public static float EdgeLineWidth = 0.16f; // tiles
    public static float GlowAlpha = 0.3f; // falloff behind the line
    public static float GlowWidth = 1.1f; // tiles inward past the line, decaying to 0
    /// <summary>
    /// Must be at least 1, because it divides x+y when picking dash colours.
    /// </summary>
    public static int DashTiles = 2;

    public override void _Ready()
    {
        _mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, // tile-aligned, no face-up guarantee
            RenderPriority = 5
        };
        _mesh = new MeshInstance3D();
        _mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(_mesh);
    }

    public void Init(GameSession session)
    {
        _session = session;
        // Clearing the signature forces a rebuild against the new session's world, and dropping
        // the mesh stops the previous session's overlay from showing in the meantime.
        _signature = "";
        _mesh.Mesh = null;
    }

    // ---- Controllers -----------------------------------------------------------

    /// <summary>Recompute per-island controllers and rebuild the mesh on any change.
    /// No change → no touch (cheap).</summary>
    public override void _Process(double delta)
    {
        if (_session?.HasMatch != true)
            return;
        World w = _session.World;
        SortedDictionary<int, List<int>> control = w.IslandControllers();
        // The signature also encodes controller order, which sets the dash order, so a reordering
        // also triggers a rebuild.
        string sig = Signature(w, control);
        if (sig == _signature)
            return;
        _signature = sig;
        Rebuild(w, control);
    }

    /// <summary>Change key over the island controllers. Uses ColorIndex as the colour stamp
    /// so any retint reads as a change.</summary>
    public static string Signature(World w, SortedDictionary<int, List<int>> control) =>
        string.Join(";", control.Select(kv =>
            $"{kv.Key}:{string.Join(",", kv.Value.Select(p => w.PlayerById(p).ColorIndex))}"));

    void Rebuild(World w, SortedDictionary<int, List<int>> control)
    {
        if (control.Count == 0)
        {
            _mesh.Mesh = null;
            return;
        }

        Dictionary<int, Color[]> cols = control.ToDictionary(kv => kv.Key,
            kv => kv.Value.Select(p => Palette.Player(w.PlayerById(p).ColorIndex)).ToArray());

        MapGrid m = w.Map;
        SurfaceTool st = new();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int y = 0; y < m.Height; y++)
        {
            for (int x = 0; x < m.Width; x++)
            {
                int id = m.Island(x, y);
                if (id < 0 || !cols.TryGetValue(id, out Color[] cs))
                    continue;
                // A split claim uses the mean colour for the wash and dashes for the stroke. With
                // DashTiles 2 and two controllers, x+y of 0–1 picks cs[0], 2–3 picks cs[1], and
                // 4–5 picks cs[0] again.
                Color blend = Average(cs);

                // Solid faint wash over the whole island (averaged colour under a split claim).
                Quad(st, new Vector2(x, y), new Vector2(x + 1, y), new Vector2(x + 1, y + 1),
                    new Vector2(x, y + 1), 0.012f, new Color(blend, FillAlpha), new Color(blend, FillAlpha));

                // Boundary ring: one stroke per exposed coastline edge. A split claim switches
                // colour every DashTiles diagonal steps (x+y), so the dashes run around the coast.
                // Each stroke is an EdgeLineWidth band at EdgeAlpha with a GlowWidth band fading
                // to zero further into the island.
                Color edgeCol = cs[((x + y) / DashTiles) % cs.Length]; // dash identity, not an ownership claim
                // A stroke is drawn wherever the neighbour's island id differs. The inward vector
                // points back into this tile, so the band lies on the island side of the coast.
                if (m.Island(x, y - 1) != id)
                    Edge(st, new Vector2(x, y), new Vector2(x + 1, y), new Vector2(0, 1), edgeCol);
                if (m.Island(x, y + 1) != id)
                    Edge(st, new Vector2(x, y + 1), new Vector2(x + 1, y + 1), new Vector2(0, -1), edgeCol);
                if (m.Island(x - 1, y) != id)
                    Edge(st, new Vector2(x, y), new Vector2(x, y + 1), new Vector2(1, 0), edgeCol);
                if (m.Island(x + 1, y) != id)
                    Edge(st, new Vector2(x + 1, y), new Vector2(x + 1, y + 1), new Vector2(-1, 0), edgeCol);
            }
        }

        ArrayMesh am = st.Commit();
        am.SurfaceSetMaterial(0, _mat);
        _mesh.Mesh = am;
    }

    // ---- Geometry ------------------------------------------------------------

    /// <summary>Boundary stroke for one exposed edge, on the map plane.
    /// Line band [0,EdgeLineWidth] at EdgeAlpha (above the fill's Quad, starting exactly at the
    /// coastline and lying inside the island), then a GlowWidth band fading to zero.</summary>
    static void Edge(SurfaceTool st, Vector2 a, Vector2 b, Vector2 inward, Color c)
    {
        Vector2 tip = inward * EdgeLineWidth;
        Quad(st, a, b, b + tip, a + tip, 0.016f, // inner line: above the fill
            new Color(c, EdgeAlpha), new Color(c, EdgeAlpha));
        // The glow starts where the line ends, so with the defaults it spans 0.16 to 1.1 tiles
        // inward, which is 0.94 tiles wide.
        Vector2 tail = inward * GlowWidth;
        Quad(st, a + tip, b + tip, b + tail, a + tail, 0.014f, // falloff behind it
            new Color(c, GlowAlpha), new Color(c, 0f));
    }

    /// <summary>Flat quad at height y on the XZ plane; corners a,b take the outer colour and
    /// c,d the inner one, so a band can fade to zero alpha.</summary>
    static void Quad(SurfaceTool st, Vector2 a, Vector2 b, Vector2 c, Vector2 d, float y, Color outer, Color inner)
    {
        void V(Vector2 p, Color col)
        {
            st.SetColor(col);
            // The map's Y coordinate becomes world Z.
            st.AddVertex(new Vector3(p.X, y, p.Y)); // world x, world y (height), world z
        }
        // Two triangles: a,b,c and a,c,d.
        V(a, outer); V(b, outer); V(c, inner);
        V(a, outer); V(c, inner); V(d, inner);
    }

    static Color Average(Color[] cs)
    {
        float r = 0, g = 0, b = 0;
        foreach (Color x in cs)
        {
            r += x.R;
            g += x.G;
            b += x.B;
        }
        // Example: red (1,0,0) and blue (0,0,1) average to (0.5,0,0.5). Callers replace the alpha.
        return new Color(r / cs.Length, g / cs.Length, b / cs.Length, 1f);
    }
}
