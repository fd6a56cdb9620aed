/*
 * Holds the AI tuning read from one JSON document, split into evaluation weights, candidate
 * generation, utility and search sections. Each section starts from its own property defaults, so
 * a section or key the JSON leaves out keeps those values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldera.Sim.Ai;

/// <summary>
/// AI evaluation knobs, loaded from ai.json.
/// </summary>
public sealed class AiConfig
{
    public EvalWeights Evaluation { get; set; } = new();
    public CandidateConfig Candidates { get; set; } = new();
    public UtilityConfig Utility { get; set; } = new();
    public SearchConfig Search { get; set; } = new();

    public static AiConfig Load(string json) => GameData.Parse<AiConfig>(json, "ai.json");

    /// <summary>
    /// A missing file gives an all-default config, but an existing file is always passed to Load,
    /// so a malformed file is not replaced by defaults here.
    /// </summary>
    public static AiConfig LoadOrDefault(string path) =>
        File.Exists(path) ? Load(File.ReadAllText(path)) : new AiConfig();
}

public sealed class EvalWeights
{
    public double Flux { get; set; } = 1.0;
    public double IncomePerMinute { get; set; } = 3.0;
    public double Combat { get; set; } = 1.0;
    public double Infrastructure { get; set; } = 0.8;
    public double NodeReserve { get; set; } = 0.4;
    public double CoreHp { get; set; } = 600.0;
    public double TerritoryPer100Tiles { get; set; } = 6.0;
    /// <summary>Negative: being shot at costs.</summary>
    public double CoreThreat { get; set; } = -3.0;
    public double Win { get; set; } = 100000;
}
