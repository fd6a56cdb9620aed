namespace Seldera.Sim;

/// <summary>Structure build lifecycle.</summary>
public enum StructureState
{
    /// <summary>
    /// Declared in lifecycle order, so Constructing is also the zero default.
    /// </summary>
    Constructing,
    SpinUp,
    Active
}
