using System.Collections.Generic;

namespace Seldera.Sim;

/// <summary>The bundled unit file: buildable units plus one def per flier body. See units.json.</summary>
public sealed class UnitsFile
{
    public List<UnitDef> Units { get; set; } = [];
    public List<FlyerDef> Flyers { get; set; } = [];
}

/// <summary>Runtime config (balance.json).</summary>
public sealed class BalanceConfig
{
    public ScalesConfig Scales { get; set; } = new();

    public SimConfig Sim { get; set; } = new();
    public EconomyConfig Economy { get; set; } = new();
    public ConstructionConfig Construction { get; set; } = new();
    public TechConfig Tech { get; set; } = new();
    public RulesConfig Rules { get; set; } = new();
    public PlacementConfig Placement { get; set; } = new();
    public MapConfig Map { get; set; } = new();
    public MultiplayerConfig Multiplayer { get; set; } = new();
}

public sealed class MultiplayerConfig
{
    /// <summary>Pauses per player for the whole match.</summary>
    public int PausesPerPlayer { get; set; } = 3;
    /// <summary>Seconds after a resume is requested before the sim runs again.</summary>
    public double ResumeDelaySeconds { get; set; } = 3;
    /// <summary>How long a player may be gone before a rejoin is no longer possible.</summary>
    public double DisconnectWaitSeconds { get; set; } = 60;
}

/// <summary>The simulation scales.</summary>
public sealed class ScalesConfig
{
    /// <summary>
    /// Points scale linearly: a 3-point unit at 200 per point gets 600 HP.
    /// </summary>
    public double HpPerPoint { get; set; } = 200;
    public double FlyerHpPerPoint { get; set; } = 200;
    public double DpsPerPoint { get; set; } = 4;
    /// <summary>
    /// A range rating of 2 at 4 tiles per point reaches 8 tiles.
    /// </summary>
    public double TilesPerRange { get; set; } = 4;
    public double TilesPerUnitWidth { get; set; } = 3;
    /// <summary>
    /// A cost rating of 3 at 10 Flux per point costs 30 Flux.
    /// </summary>
    public double FluxPerCost { get; set; } = 10;
}

public sealed class SimConfig
{
    /// <summary>
    /// Each tick covers 1/TicksPerSecond seconds: 10 gives 0.1 s.
    /// </summary>
    public int TicksPerSecond { get; set; } = 10;
}

public sealed class EconomyConfig
{
    public double StartingFlux { get; set; } = 60;
    public double PulseSeconds { get; set; } = 5;
    /// <summary>
    /// At 1.5 Flux per 5-second pulse, one nodejack yields 18 Flux a minute.
    /// </summary>
    public double NodejackYieldPerPulse { get; set; } = 1.5;
    /// <summary>
    /// The core counts as 2 nodejacks: 3 Flux per pulse at the default yield.
    /// </summary>
    public double CoreYieldInNodejacks { get; set; } = 2;
    public double ScavengeFraction { get; set; } = 0.2;
    public double RubbleSeconds { get; set; } = 40;
    public double NodeAmount { get; set; } = 100;
    /// <summary>
    /// Empty by default; how it interacts with NodeAmount is decided elsewhere.
    /// </summary>
    public List<double> StartingNodeAmounts { get; set; } = new();
    public NodeSpawnConfig NodeSpawn { get; set; } = new();
}

/// <summary>How supply arrives over a match.</summary>
public sealed class NodeSpawnConfig
{
    /// <summary>
    /// The rate climbs from 0.25 toward 2.0 nodes per minute around PeakMinute, shaped by
    /// SpreadMinutes.
    /// </summary>
    public double BaseRatePerMinute { get; set; } = 0.25;
    public double PeakRatePerMinute { get; set; } = 2.0;
    /// <summary>Peak reached over this many minutes.</summary>
    public double PeakMinute { get; set; } = 16;
    public double SpreadMinutes { get; set; } = 8;
    /// <summary>
    /// Caps the nodes a match can hold.
    /// </summary>
    public int MaxNodes { get; set; } = 60;
    /// <summary>How far, in tiles, from a supply site's mirrored point to look for free buildable ground.</summary>
    public int MirrorSearchRadius { get; set; } = 10;
}

public sealed class ConstructionConfig
{
    public double SpinUpSeconds { get; set; } = 4;
    public double DistanceFreeTiles { get; set; } = 12;
    /// <summary>Added per tile past <see cref="DistanceFreeTiles"/>.</summary>
    public double DistanceFactorPerTile { get; set; } = 0.0125;
    /// <summary>
    /// Example: 20 tiles away is 8 past the free 12, times 0.0125 gives +0.1, for a multiplier of
    /// 1.1. The multiplier never exceeds 3.
    /// </summary>
    public double MaxDistanceMultiplier { get; set; } = 3;
}

public sealed class TechConfig
{
    public int CommonSlots { get; set; } = 3;
    /// <summary>
    /// Each element opens with 2 slots and can grow to ElementMaxSlots.
    /// </summary>
    public int ElementBaseSlots { get; set; } = 2;
    public int ElementMaxSlots { get; set; } = 3;
    public int MaxElements { get; set; } = 2;
    /// <summary>
    /// 600 seconds is ten minutes before a second element can be taken.
    /// </summary>
    public double SecondElementOpeningSeconds { get; set; } = 600;
    /// <summary>Buys the element's third slot.</summary>
    public double ThirdSlotCost { get; set; } = 6;
    public double CommonSlotSwapCost { get; set; } = 1;
    public double ElementSlotSwapCost { get; set; } = 1;
    /// <summary>Element → default build list.</summary>
    public Dictionary<string, List<string>> DefaultUnitOrder { get; set; } = new();
    /// <summary>
    /// Off by default, so slots stay empty until the player fills them.
    /// </summary>
    public bool AutoFillSlots { get; set; }
    /// <summary>Whether this config has anything to sell.</summary>
    public bool HasThirdSlotUnlock => ElementBaseSlots < ElementMaxSlots;
}

public sealed class RulesConfig
{
    public bool AllowBuildOnAllyIslands { get; set; } = true;
    public double StartCountdownSeconds { get; set; } = 10;
    /// <summary>
    /// Off by default: allies' influence is not shared unless enabled.
    /// </summary>
    public bool ShareAllyInfluence { get; set; }
}

/// <summary>Placement limits.</summary>
public sealed class PlacementConfig
{
    /// <summary>
    /// Per size: how many unoccupied tiles tolerated between an existing body and the appended one.
    /// </summary>
    public Dictionary<string, int> MaxGapTiles { get; set; } = new()
    {
        ["2"] = 0,
        ["3"] = 1,
        ["5"] = 2,
        ["9"] = 0,
    };
}

/// <summary>Map generator settings (balance.json "map").</summary>
public sealed class MapConfig
{
    /// <summary>Keyed by a size key or by the symmetry, "2" or "4".</summary>
    public Dictionary<string, MapSizeConfig> Sizes { get; set; } = new();
    public bool Symmetric { get; set; }
    public double FairLandTolerance { get; set; }
    public double GapMin { get; set; }
    public double GapMax { get; set; }
    public int MaxCoreIslandTiles { get; set; }
    public int NodeSize { get; set; } = 2;
    public double CellArea { get; set; }
    public double EdgeSeedClearance { get; set; }
    public double EdgeSeaSpacing { get; set; }
    public double EdgeSeaOffsetMin { get; set; }
    public double EdgeSeaOffsetMax { get; set; }
    public double WaterCellChance { get; set; }
    public int MinWaterCells { get; set; }
    /// <summary>0 means no cap.</summary>
    public int MaxWaterCells { get; set; }
    public double MergeChance { get; set; }
    public int MaxIslandCells { get; set; }
    public int EdgeMargin { get; set; }
    public int MinIslandTiles { get; set; }
    public double NodeCoreExclusion { get; set; }
    public double NodeMinSpacing { get; set; }
    public int NodesPerPlayer { get; set; }
    public double ClumpChance { get; set; }
}

/// <summary>One map size in tiles, with the cores' distance from the edge.</summary>
public sealed class MapSizeConfig
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int CoreInset { get; set; }
}
