namespace Seldera.Sim;

/// <summary>An ability's effect pattern.</summary>
public enum Geometry
{
    /// <summary>
    /// None is zero, so a default-initialised geometry means no pattern.
    /// </summary>
    None,
    Omni,
    Arc,
    Line,
    Cross,
    Fan
}
