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
