namespace Seldera.Sim;

/// <summary>A structure's role, for build accounting.</summary>
public enum UnitCategory
{
    /// <summary>
    /// Core is zero, the value any unassigned category takes.
    /// </summary>
    Core,
    Infrastructure,
    Common,
    Elemental
}
