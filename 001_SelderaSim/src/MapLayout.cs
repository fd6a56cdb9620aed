namespace Seldera.Sim;

/// <summary>
/// The authored shape of a match map: the land grid, the nodes, the tiles where a Core
/// may stand, and the teams' starting places. Built by MapGenerator or decoded from a v2
/// .nsmap (MapFile); consumed by World, which never parses a file itself.
/// </summary>
public sealed class MapLayout
{
    /// <summary>
    /// Width and Height here are what MirrorTile reflects across. With symmetry 2 on a 64x64 grid,
    /// a 3-tile spot at (10,10) maps to (64-3-10, 64-3-10) = (51,51).
    /// </summary>
    public required MapGrid Grid { get; init; }

    /// <summary>
    /// Every tile a Core may stand on — including spots no player starts at, so one layout
    /// suits any mode: domination needs more bases than starting players.
    /// </summary>
    public required List<(int X, int Y)> CoreSpots { get; init; }

    /// <summary>
    /// Tiles of the Arcite Crystals. NodeGroups, when filled, is indexed in step with this list.
    /// </summary>
    public required List<(int X, int Y)> Nodes { get; init; }

    /// <summary>
    /// Each node's placement group — its ring number for a ringed map, -1 for the free path
    /// scatter. Optional; NodeGroups.Count == Nodes.Count when present.
    /// </summary>
    public List<int> NodeGroups { get; init; } = new();

    /// <summary>
    /// How the starting spots mirror (1 free, 2 rotational, 4 mirrored).
    /// </summary>
    public int Symmetry { get; init; } = 1;

    public ulong Seed { get; init; }

    /// <summary>Image g of the span-square spot at (x,y) under this layout's symmetry.</summary>
    public (int X, int Y) MirrorTile(int x, int y, int span, int g) => MirrorTile(Symmetry, Grid.Width, Grid.Height, x, y, span, g);

    /// <summary>Image g of tile (x,y) under <paramref name="symmetry"/>.</summary>
    public static (int X, int Y) MirrorTile(int symmetry, int w, int h, int x, int y, int span, int g) => symmetry switch
    {
        2 => g == 0 ? (x, y) : (w - span - x, h - span - y),
        4 => ((g & 1) != 0 ? w - span - x : x, (g & 2) != 0 ? h - span - y : y),
        _ => (x, y),
    };
}
