namespace Seldera.Sim;

/// <summary>
/// A land/water grid, labeled into islands so structures can only be built on connected land.
/// Islands below the given minimum size are debris, folded back into the water, so index the
/// result rather than the input. index == x + y * width throughout.
/// </summary>
public sealed class MapGrid
{
    /// <summary>
    /// IslandId stays 0 everywhere until LabelIslands runs.
    /// </summary>
    public MapGrid(int width, int height)
    {
        Width = width;
        Height = height;
        Land = new bool[width * height];
        IslandId = new int[width * height];
    }

    public int Width { get; }
    public int Height { get; }
    public bool[] Land { get; }
    public int[] IslandId { get; }

    /// <summary>Number of islands, numbered in row-major discovery order.</summary>
    public int IslandCount { get; private set; }

    public int Index(int x, int y) => y * Width + x;
    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
    public bool IsLand(int x, int y) => InBounds(x, y) && Land[Index(x, y)];
    /// <summary>
    /// Returns -1 off the grid, and after labeling also for water and debris.
    /// </summary>
    public int Island(int x, int y) => InBounds(x, y) ? IslandId[Index(x, y)] : -1;

    public double LandFraction()
    {
        int land = 0;
        foreach (bool cell in Land) if (cell) land++;
        // A zero-sized grid divides 0 by 0 and returns NaN.
        return (double)land / Land.Length;
    }

    /// <summary>
    /// Labels islands with a flood fill over cardinal neighbors; tiles touching only diagonally
    /// stay apart. Land masses smaller than <paramref name="minTiles"/> turn to water.
    /// </summary>
    public void LabelIslands(int minTiles)
    {
        // Reset first, so water and removed debris read as no island.
        Array.Fill(IslandId, -1);
        var pending = new List<List<int>>();
        var stack = new Stack<int>();
        // Tiles are marked when pushed, so each one enters the stack only once.
        bool[] seen = new bool[Land.Length];
        void Visit(int x, int y)
        {
            if (!InBounds(x, y)) return;
            int i = Index(x, y);
            if (Land[i] && !seen[i]) { seen[i] = true; stack.Push(i); }
        }

        // Scanning in row-major order numbers the islands by their first tile in that order.
        for (int start = 0; start < Land.Length; start++)
        {
            if (!Land[start] || seen[start]) continue;
            var cells = new List<int>();
            stack.Push(start);
            seen[start] = true;
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                cells.Add(i);
                int x = i % Width, y = i / Width;
                Visit(x + 1, y); Visit(x - 1, y); Visit(x, y + 1); Visit(x, y - 1);
            }
            pending.Add(cells);
        }

        // Cleared so that relabeling doesn't append to old sizes.
        IslandSizes.Clear();
        int id = 0;
        foreach (var cells in pending)
        {
            // Debris turns to water, so it doesn't count toward the land fraction.
            if (cells.Count < minTiles)
            {
                // This changes Land for good. A later call with a smaller minTiles won't bring
                // debris back.
                foreach (int i in cells) Land[i] = false;
                continue;
            }
            foreach (int i in cells) IslandId[i] = id;
            IslandSizes.Add(cells.Count);
            id++;
        }
        IslandCount = id;
    }

    /// <summary>Tile count of every island, parallel to island ids.</summary>
    public List<int> IslandSizes { get; } = new();
}
