/*
 * Plain data classes describe a scenario: its map, stages, objectives, triggers, actions, waves,
 * meters, markers and per-player rules. Properties are settable and the Center property is marked
 * JsonIgnore, which suggests the classes are filled by System.Text.Json. ScenarioMap.Build is the
 * one real transform here: it turns either a text drawing or a list of rows, plus optional land
 * rectangles, into a MapGrid with labelled islands inside a MapLayout. ScenarioPolicy answers
 * per-player questions, letting a seat's settings override the policy-wide defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Math;

namespace Seldera.Sim.Scenarios;

/// <summary>
/// The map comes from either Drawing or Rows; with neither, Width and Height give the size and only
/// the Land rectangles place land.
/// </summary>
public sealed class ScenarioMap
{
    public string? Source { get; set; }
    public string? Drawing { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public List<string> Rows { get; set; } = [];
    public List<ScenarioArea> Land { get; set; } = [];
    public List<ScenarioPoint> CoreSpots { get; set; } = [];
    public List<ScenarioPoint> Nodes { get; set; } = [];

    /// <summary>
    /// The seed is not used to shape the grid; it is only carried into the returned layout.
    /// </summary>
    public MapLayout Build(ulong seed)
    {
        // Drawing and Rows are exclusive, but a Drawing with an empty Rows list is accepted.
        if (Drawing is not null && Rows.Count > 0) throw new InvalidDataException("Use a drawing or rows, not both.");
        // Drawing text is normalised first: a leading byte-order mark is dropped, CRs are removed
        // so CRLF and LF text split the same way, and trailing newlines are trimmed so no empty
        // last row appears, e.g. "#.\r\n.#\r\n" becomes ["#.", ".#"].
        IReadOnlyList<string> rows = Drawing is null
            ? Rows
            : Drawing.TrimStart('\uFEFF').Replace("\r", "").TrimEnd('\n').Split('\n');
        // The widest row sets the width, and cells past the end of a shorter row stay water. An
        // empty drawing splits into one zero-length row, so it gives width 0 and fails the size
        // check below.
        int width = rows.Count > 0 ? rows.Max(r => r.Length) : Width;
        int height = rows.Count > 0 ? rows.Count : Height;
        // Both dimensions must lie in 1 to 512 inclusive, whether they come from rows or from
        // Width and Height.
        if (width < 1 || height < 1 || width > 512 || height > 512) throw new InvalidDataException("Scenario map dimensions must be 1–512.");
        var map = new MapGrid(width, height);
        for (int y = 0; y < rows.Count; y++) for (int x = 0; x < rows[y].Length; x++) {
            char c = rows[y][x];
            // Any character other than space, dot or tilde is land, so the row "#.~X" marks land
            // at x=0 and x=3.
            if (c is not (' ' or '.' or '~')) map.Land[map.Index(x, y)] = true;
        }
        foreach (var area in Land) {
            // Rectangles are checked against the resolved size, and the far edge may equal it: X=0
            // with Width=width is accepted, but X=1 with Width=width is rejected.
            if (area.Width < 1 || area.Height < 1 || area.X < 0 || area.Y < 0 || area.X + area.Width > width || area.Y + area.Height > height)
                throw new InvalidDataException("Scenario land rectangle is outside the map.");
            // Rectangles only add land and never turn a drawn land cell back into water.
            for (int y = area.Y; y < area.Y + area.Height; y++) for (int x = area.X; x < area.X + area.Width; x++) map.Land[map.Index(x, y)] = true;
        }
        // Islands are labelled only after every land cell has been set, so the labels reflect the
        // final grid.
        map.LabelIslands(1);
        // Core spots and nodes are copied as coordinate pairs without a bounds check, and each
        // point's Amount is not carried over.
        return new MapLayout { Grid = map, Seed = seed, CoreSpots = [.. CoreSpots.Select(p => (p.X, p.Y))], Nodes = [.. Nodes.Select(p => (p.X, p.Y))] };
    }
}

public sealed class ScenarioPoint
{
    public int X { get; set; }
    public int Y { get; set; }
    public double? Amount { get; set; }
    /// <summary>
    /// Center is derived from the integer coordinates and is left out of JSON.
    /// </summary>
    [JsonIgnore] public V2 Center => new(X, Y);
}

public sealed class ScenarioArea
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// The rectangle is half-open: X=2 with Width=3 contains x = 2, 3 and 4 but not 5.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + Width && y < Y + Height;
}

public sealed class ScenarioSpawn
{
    public int Player { get; set; }
    public string Unit { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public Facing Facing { get; set; }
    public string? Label { get; set; }
    public string Tag { get; set; } = "";
    public double InitialCooldown { get; set; }
    /// <summary>
    /// Both multipliers default to 1, which leaves the spawned unit's damage and hit points
    /// unscaled.
    /// </summary>
    public double DamageMultiplier { get; set; } = 1;
    public double HpMultiplier { get; set; } = 1;
    public bool WarningGlow { get; set; }
    public bool CollateralObjective { get; set; }
    public bool Construct { get; set; }
}

public sealed class ScenarioStage
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Briefing { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>
    /// Without a value in the data, the hint threshold is 40 seconds.
    /// </summary>
    public double HintAfterSeconds { get; set; } = 40;
    public List<ScenarioHint> Suggestions { get; set; } = [];
    public string? HintConversation { get; set; }
    public List<string> UnlockUnits { get; set; } = [];
    public ScenarioPoint? Focus { get; set; }
    public List<ScenarioCondition> Objectives { get; set; } = [];
    public List<ScenarioCondition> FailConditions { get; set; } = [];
    public List<ScenarioAction> OnEnter { get; set; } = [];
    public List<ScenarioWave> Waves { get; set; } = [];
    public List<ScenarioBuildZone> BuildZones { get; set; } = [];
    public double? RubbleSeconds { get; set; }
}

public sealed class ScenarioBuildZone
{
    public string? Id { get; set; }
    public int? Player { get; set; }
    public ScenarioArea Area { get; set; } = new();
    public string? RequiresUnit { get; set; }
    public ScenarioArea? RequiresArea { get; set; }
    public List<string> AllowedUnits { get; set; } = [];
    /// <summary>
    /// This default text is used when a zone gives no message of its own.
    /// </summary>
    public string Message { get; set; } = "This training pad is reserved for another unit.";
}

public sealed class ScenarioWave
{
    public int Player { get; set; } = 1;
    public List<string> Units { get; set; } = [];
    public ScenarioArea Area { get; set; } = new();
    public ScenarioPoint Island { get; set; } = new();
    /// <summary>
    /// Unless set, a wave belongs to player 1, starts with 3, repeats every 10 seconds and has
    /// Construct set.
    /// </summary>
    public int InitialCount { get; set; } = 3;
    public double IntervalSeconds { get; set; } = 10;
    public bool Construct { get; set; } = true;
}

public sealed class ScenarioHint
{
    public string Unit { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public Facing Facing { get; set; }
}

public sealed class ScenarioCondition
{
    public ScenarioConditionKind Kind { get; set; }
    public bool Optional { get; set; }
    public bool? SinceStage { get; set; }
    public int Player { get; set; }
    public ScenarioPoint? Point { get; set; }
    public ScenarioArea? Area { get; set; }
    public double Seconds { get; set; }
    public double Amount { get; set; }
    public bool Continuous { get; set; }
    public string Text { get; set; } = "";
    public List<string> Targets { get; set; } = [];
    public string Unit { get; set; } = "";
    public int Count { get; set; } = 1;
    /// <summary>
    /// By default two requirements are listed, both InfluenceType.Any.
    /// </summary>
    public List<InfluenceType> Requires { get; set; } = [InfluenceType.Any, InfluenceType.Any];
    /// <summary>
    /// The health fraction defaults to one half.
    /// </summary>
    public double HealthFraction { get; set; } = 0.5;
    public string? Tag { get; set; }
    public string Meter { get; set; } = "";
    public List<ScenarioCondition> Conditions { get; set; } = [];
}

public sealed class ScenarioAction
{
    public ScenarioActionKind Kind { get; set; }
    public double DelaySeconds { get; set; }
    public string Target { get; set; } = "";
    public string Message { get; set; } = "";
    public double Flux { get; set; }
    public int? Player { get; set; }
    public Element? Element { get; set; }
    public string DeniedMessage { get; set; } = "";
    public ScenarioBuildZone? Zone { get; set; }
    public ScenarioPoint? Point { get; set; }
    public ScenarioSpawn Structure { get; set; } = new();
    public double Amount { get; set; }
    public List<string> Units { get; set; } = [];
    public ScenarioMarker? Marker { get; set; }
    public double Radius { get; set; }
    public string Conversation { get; set; } = "";
    public List<ScenarioCondition> If { get; set; } = [];
    public List<ScenarioCondition> Unless { get; set; } = [];
}

public sealed class ScenarioTrigger
{
    public string Id { get; set; } = "";
    public string? Stage { get; set; }
    public List<ScenarioCondition> When { get; set; } = [];
    public bool Repeat { get; set; }
    public double IntervalSeconds { get; set; }
    public ScenarioTriggerEdge Edge { get; set; }
    public List<ScenarioAction> Actions { get; set; } = [];
}

public sealed class ScenarioPlayerRules
{
    public double? StartingFlux { get; set; }
    public double Income { get; set; } = 1;
    public double CoreIncome { get; set; } = 1;
    public Dictionary<string, int> Limits { get; set; } = [];
    public double? CoreHp { get; set; }
    public int? MaxElements { get; set; }
    public bool? AllowTechnology { get; set; }
}

public sealed class ScenarioAgent
{
    public int Player { get; set; }
    public string Spec { get; set; } = "utility:balanced:advanced";
    public List<Element> Elements { get; set; } = [];
    public int? MaxElements { get; set; }
    public bool Dormant { get; set; }
}

/// <summary>
/// The optional zone list and warning set default to null, while the init-only collections default
/// to empty, so lookups on them never meet null.
/// </summary>
public sealed record ScenarioPolicy(int Player, IReadOnlySet<string> AllowedUnits, bool AllowTechnology, bool OverrideUnits, bool RandomCrystals, IReadOnlyList<ScenarioBuildZone>? BuildZones = null,
    IReadOnlySet<int>? WarningUnits = null)
{
    public double? SecondElementAt { get; init; }
    public double CrystalRate { get; init; } = 1;
    public IReadOnlySet<string> LockedUnits { get; init; } = new HashSet<string>();
    public IReadOnlyDictionary<int, ScenarioSeat> Seats { get; init; } = new Dictionary<int, ScenarioSeat>();
    public IReadOnlySet<int> CollateralObjectives { get; init; } = new HashSet<int>();
    /// <summary>
    /// Returns null when the player has no seat.
    /// </summary>
    public ScenarioSeat? SeatOf(int player) => Seats.GetValueOrDefault(player);
    /// <summary>
    /// A seat's AllowTechnology wins when present. Without a seat, only the policy's own Player is
    /// bound by AllowTechnology and every other player is allowed. For example, with Player=0,
    /// AllowTechnology=false and no seats, player 0 gets false and player 1 gets true.
    /// </summary>
    public bool TechnologyAllowed(int player) { var seat = SeatOf(player); return seat?.AllowTechnology ?? (player != Player || AllowTechnology); }
}

/// <summary>
/// A seat holds one player's own income, core income, unit limits, element cap and technology
/// switch.
/// </summary>
public sealed record ScenarioSeat(double Income, double CoreIncome, IReadOnlyDictionary<string, int> Limits, int? MaxElements, bool AllowTechnology);

public sealed class ScenarioMeter
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public double Initial { get; set; }
    public double Maximum { get; set; }
    /// <summary>
    /// A meter's change rates each carry their own When conditions.
    /// </summary>
    public List<ScenarioMeterRate> Rates { get; set; } = [];
}

public sealed class ScenarioMeterRate
{
    public double Rate { get; set; }
    public List<ScenarioCondition> When { get; set; } = [];
}

public sealed class ScenarioMarker
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public ScenarioPoint Point { get; set; } = new();
    public double Radius { get; set; }
    public double Seconds { get; set; }
    public bool Warning { get; set; }
    public ScenarioArea? ReservedArea { get; set; }
}
