namespace Seldera.Sim;

/// <summary>Cardinal footprint facing, clockwise from north.</summary>
public enum Facing
{
    /// <summary>
    /// Order matters: each value plus one, modulo four, is the next facing clockwise.
    /// </summary>
    North,
    East,
    South,
    West
}

public static class FacingExt
{
    /// <summary>Screen-space unit vector: Y is down.</summary>
    public static V2 Dir(this Facing f) => f switch
    {
        Facing.North => new V2(0, -1),
        Facing.East => new V2(1, 0),
        Facing.South => new V2(0, 1),
        _ => new V2(-1, 0),
    };
    /// <summary>
    /// Depends on the declared order North, East, South, West; &amp; 3 wraps West back to North.
    /// </summary>
    public static Facing RotateCw(this Facing f) => (Facing)(((int)f + 1) & 3);
    /// <summary>
    /// Two steps round the same cycle: North and South swap, and East and West swap.
    /// </summary>
    public static Facing Opposite(this Facing f) => (Facing)(((int)f + 2) & 3);
}

/// <summary>Element helpers.</summary>
public static class ElementExt
{
    /// <summary>The influence type that matches this element.</summary>
    public static InfluenceType ToInfluence(this Element e) => e switch
    {
        Element.Air => InfluenceType.Air,
        Element.Water => InfluenceType.Water,
        Element.Fire => InfluenceType.Fire,
        _ => InfluenceType.Earth,
    };
}
