namespace Seldera.Sim.Ai;

/// <summary>
/// Settings for the search decider, loaded from ai.json (its `search` section).
/// </summary>
public sealed class SearchConfig
{
    public double DecisionSeconds { get; set; } = 6.0;   // interval between decisions
    public int Alternatives { get; set; } = 4;           // top-K options per decision
    public double HorizonSeconds { get; set; } = 30;     // window each option is evaluated over
    /// <summary>
    /// Colon-separated parts. The default names the "balanced" personality and "hard" difficulty,
    /// both keys present in UtilityConfig's defaults.
    /// </summary>
    public string RolloutAgent { get; set; } = "utility:balanced:hard";
}
