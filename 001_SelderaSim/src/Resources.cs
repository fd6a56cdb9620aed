/*
 * Mined resource nodes and timed rubble, both square footprints anchored at X, Y with a rectangle
 * spanning Size cells; Clone makes a shallow MemberwiseClone copy.
 */
using System;

namespace Seldera.Sim;

public sealed class ResourceNode
{
    public int Id { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    /// <summary>
    /// With the default Size of 2, Center sits at (X+1, Y+1).
    /// </summary>
    public int Size { get; init; } = 2;
    public double Amount { get; set; }
    public double Initial { get; internal set; }
    /// <summary>Id of the extractor parked on this node, or 0.</summary>
    public int NodejackId { get; set; }
    public bool Removed { get; set; }
    public RectD Rect => new(X, Y, X + Size, Y + Size);
    public V2 Center => new(X + Size * 0.5, Y + Size * 0.5);
    /// <summary>
    /// Amount 30 of Initial 120 gives 0.25; the result is clamped to 0..1, and is 0 when Initial is
    /// 0 or less.
    /// </summary>
    public double Fraction => Initial > 0 ? Math.Clamp(Amount / Initial, 0, 1) : 0;

    internal ResourceNode Clone() => (ResourceNode)MemberwiseClone();
}

/// <summary>Wreckage left behind until it clears.</summary>
public sealed class Rubble
{
    public int Id { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public int Size { get; init; }
    public double TimeLeft { get; set; }
    public RectD Rect => new(X, Y, X + Size, Y + Size);

    internal Rubble Clone() => (Rubble)MemberwiseClone();
}
