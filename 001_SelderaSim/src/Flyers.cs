using System;
using System.Text.Json;

namespace Seldera.Sim;

/// <summary>
/// A typed handle on whatever is being aimed at: a structure or a flyer.
/// </summary>
public readonly record struct TargetRef(int Id, bool IsFlyer)
{
    /// <summary>
    /// Id 0 means no target whatever IsFlyer says, so a real structure or flyer needs a nonzero id
    /// to be aimed at.
    /// </summary>
    public static readonly TargetRef None = new(0, false);
    public bool IsNone => Id == 0;
}

/// <summary>A structure's entity record: where it sits, who owns it, and its
/// construction and firing state.</summary>
public sealed class Structure
{
    public int Id { get; init; }
    public int Owner { get; set; }
    public int Team { get; init; }
    public required UnitDef Def { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public Facing Facing { get; init; }
    public int Size => Def.Footprint;
    /// <summary>
    /// Tile origin plus half the footprint. For example, X 4, Y 6 and size 2 give a center of (5,
    /// 7).
    /// </summary>
    public V2 Center => new(X + Size * 0.5, Y + Size * 0.5);
    public StructureState State { get; set; }
    public double BuildTotal { get; set; }
    public double BuildElapsed { get; set; }
    public double SpinUpLeft { get; set; }
    public double Hp { get; set; }
    public double MaxHp { get; set; }
    /// <summary>
    /// Every state but Constructing counts as completed, while Firing holds only in Active.
    /// </summary>
    public bool Completed => State != StructureState.Constructing;
    public double FlyerDamageScale { get; set; } = 1.0;
    public bool Dead { get; set; }
    public TargetRef Target { get; set; } = TargetRef.None;
    public double Cooldown { get; set; }
    public bool Firing => State == StructureState.Active;
    public int RampCount { get; set; }
    public double SinceFired { get; set; } = 99;
    /// <summary>Where the unit currently points.</summary>
    public Facing AimDir { get; set; }
    public double SwitchTimer { get; set; }
    public double LaunchTimer { get; set; }
    public int ActiveFlyers { get; set; }
    public int NodeId { get; set; }
    public RectD Rect => new(X, Y, X + Size, Y + Size);
    /// <summary>
    /// A BuildTotal of zero or less reads as fully built. Otherwise the result is clamped, so 3 of
    /// 4 gives 0.75 and 5 of 4 gives 1.
    /// </summary>
    public double BuildProgress => BuildTotal > 0 ? Math.Clamp(BuildElapsed / BuildTotal, 0, 1) : 1;

    /// <summary>
    /// Shallow copy: Def is shared with the live structure, and Target is a struct, so it is
    /// copied.
    /// </summary>
    internal Structure Clone() => (Structure)MemberwiseClone();
}

/// <summary>A spawned fighter/bomber: position, condition and current target.</summary>
public sealed class Flyer
{
    public int Id { get; init; }
    public int Owner { get; init; }
    /// <summary>Owner's team, cached at spawn.</summary>
    public int Team { get; init; }
    public required FlyerDef Def { get; init; }
    /// <summary>The launching structure's id.</summary>
    public int HomeId { get; init; }
    /// <summary>Multiplier applied to every hit the flyer lands.</summary>
    public double DamageScale { get; set; } = 1.0;
    public V2 Pos { get; set; }
    public V2 Heading { get; set; } = new V2(0, -1);
    public double Hp { get; set; }
    public double MaxHp { get; set; }
    /// <summary>
    /// Holds only the id, with no flyer flag; 0 means no target.
    /// </summary>
    public int TargetId { get; set; } = TargetRef.None.Id;
    public bool Attacking { get; set; }
    public double Cooldown { get; set; }
    public int ShotsLeft { get; set; }
    public double LifeLeft { get; set; }
    public bool Dead { get; set; }
    public V2 PrevPos { get; set; }
    /// <summary>
    /// Shallow copy: the snapshot shares Def with the live flyer.
    /// </summary>
    internal Flyer Clone() => (Flyer)MemberwiseClone();
}
