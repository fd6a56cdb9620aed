namespace Seldera.Sim.Ai;

/// <summary>
/// One tunable AI weight: where it lives (section.key), what it means, and its range.
/// </summary>
public sealed record AiDial(
    string Key,
    string Label,
    string Help,
    double Min = 0, double Max = 3, double Step = 0.1, bool Toggle = false)
{
    /// <summary>The part of the key before the first dot.</summary>
    public string Section => Key[..Key.IndexOf('.')];
    /// <summary>
    /// Ordinal, case-sensitive comparison.
    /// </summary>
    public bool IsPersonality => Section == "personality";
}
