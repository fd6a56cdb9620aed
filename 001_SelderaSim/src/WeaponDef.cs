using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim;

/// <summary>One attack mode.</summary>
public sealed class WeaponDef
{
    public Geometry Geometry { get; set; }
    public WeaponMode Mode { get; set; }
    public double ArcDegrees { get; set; }        // Fan total spread
    public double Range { get; set; }             // Ground-target range in tiles
    public double MinRange { get; set; }                  // Skip a valid target closer than this in tiles
    public double ShotInterval { get; set; } = 2;  // Seconds between shots
    public double Dps { get; set; }               // Damage per second against ground
    public double DpsMin { get; set; }
    /// <summary>
    /// On by default; a def must set it false explicitly.
    /// </summary>
    public bool TargetLock { get; set; } = true;

    /* Anti-air payload */
    public bool AntiAir { get; set; }
    /// <summary>
    /// When zero or negative, DpsVsAir uses Dps instead.
    /// </summary>
    public double AirDps { get; set; }
    /// <summary>Damage per second against a flier: <see cref="AirDps"/> when set, otherwise <see cref="Dps"/>.</summary>
    public double DpsVsAir => AirDps > 0 ? AirDps : Dps;
    /// <summary>
    /// Range against a flier. When a def leaves it at 0 <see cref="RangeVsAir"/> falls back to <see cref="Range"/>.
    /// </summary>
    public double AirRange { get; set; }
    /// <summary>
    /// Any non-positive AirRange, not just 0, falls back to Range.
    /// </summary>
    public double RangeVsAir => AirRange > 0 ? AirRange : Range;
    public double SwitchDelay { get; set; }
    public double ProjectileSpeed { get; set; } = 15;     // Tiles/sec
    public List<double> FanAngles { get; set; } = new();
    public double PelletsForRating { get; set; } = 3;
    public int RampShots { get; set; } = 6;
    public double SplitFraction { get; set; } = 0.33;
    public double SplitRange { get; set; } = 2;
    public double SplitDepth { get; set; } = 1;
    /// <summary>
    /// An empty list means one row at SplitDepth; any entries replace that single row completely.
    /// </summary>
    public List<double> SplitDepths { get; set; } = new();
    /// <summary>Per-row depths from <see cref="SplitDepths"/> when given, otherwise just <see cref="SplitDepth"/>.</summary>
    public IReadOnlyList<double> SplitRows => SplitDepths.Count > 0 ? SplitDepths : [SplitDepth];

    /* Towers */
    public double RespawnSeconds { get; set; } = 8;
    /// <summary>
    /// Defaults to one flier per tower unless the def raises it.
    /// </summary>
    public int MaxFlyers { get; set; } = 1;
    /* Flyers */
    public string? Flyer { get; set; }
    /// <summary>Seconds of spin-up; -1 by default.</summary>
    public double SpinUpSeconds { get; set; } = -1;
}
