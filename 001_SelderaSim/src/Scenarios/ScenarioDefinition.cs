/*
 * Holds one mission's settings as parsed from JSON. Load also pulls in a map drawing kept in a
 * separate file. MakeVeteran hardens the mission in place, using the step count and income
 * multiplier in ScenarioVeteran.
 */
using System.Linq;

namespace Seldera.Sim.Scenarios;

public sealed class ScenarioDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Duration { get; set; } = "";
    public string? Next { get; set; }
    public ScenarioPresentation Presentation { get; set; } = new();
    public System.Collections.Generic.List<ScenarioMeter> Meters { get; set; } = new();
    public MatchSetup Setup { get; set; } = new();
    public int Player { get; set; }
    public double StartingFlux { get; set; } = 100;
    public ScenarioMap? Map { get; set; }
    public string? MapSize { get; set; }
    public double? SecondElementSeconds { get; set; }
    public System.Collections.Generic.List<string> AllowedUnits { get; set; } = new();
    public System.Collections.Generic.List<string> LockedUnits { get; set; } = new();
    public bool AllowTechnology { get; set; } = true;
    public bool RandomCrystals { get; set; } = true;
    public double CrystalRate { get; set; } = 1;
    public System.Collections.Generic.Dictionary<int,ScenarioPlayerRules> PlayerRules { get; set; } = new();
    public System.Collections.Generic.List<ScenarioSpawn> Structures { get; set; } = new();
    public System.Collections.Generic.List<ScenarioBuildZone> BuildZones { get; set; } = new();
    public System.Collections.Generic.List<ScenarioStage> Stages { get; set; } = new();
    public System.Collections.Generic.List<ScenarioCondition> FailConditions { get; set; } = new();
    public System.Collections.Generic.List<ScenarioTrigger> Triggers { get; set; } = new();
    public System.Collections.Generic.List<ScenarioAgent> Agents { get; set; } = new();
    public System.Collections.Generic.Dictionary<int,System.Collections.Generic.List<Element>> StartingElements { get; set; } = new();
    public ScenarioVeteran Veteran { get; set; } = new();

    public static ScenarioDefinition Load(string json,
        System.Func<string,string?>? readMap = null)
    {
        ScenarioDefinition scenario = GameData.Parse<ScenarioDefinition>(json, "scenario");
        // Runs only when the map names a Source and has no inline Drawing. The source must be a
        // bare filename with no slashes and no "..". A missing reader, or a reader that returns
        // null, throws.
        if (scenario.Map is { Source: { } source, Drawing: null })
        {
            if (string.IsNullOrWhiteSpace(source) || source.Contains('/') ||
                source.Contains('\\') || source.Contains(".."))
                throw new System.IO.InvalidDataException("Map source must be a filename beside the mission.");
            scenario.Map.Drawing = readMap?.Invoke(source) ??
                throw new System.IO.InvalidDataException($"Map '{source}' needs a map reader.");
        }
        return scenario;
    }

    /// <summary>
    /// Enemies are agents whose player is on a different team from Player, found by indexing
    /// Setup.Players by player number. Calling this twice applies the changes twice.
    /// </summary>
    public void MakeVeteran(System.Collections.Generic.IReadOnlyList<string> levels)
    {
        var enemies = Agents.Where(a =>
            Setup.Players[a.Player].Team != Setup.Players[Player].Team).ToList();
        foreach (ScenarioAgent a in enemies)
        {
            string[] parts = a.Spec.Split(':');
            // Only "utility" specs with at least three parts change. The third part is looked up
            // in levels, and an unknown level is left as it is.
            int index = parts[0] == "utility" && parts.Length > 2
                ? levels.ToList().IndexOf(parts[2]) : -1;
            if (index >= 0)
            {
                // Raises the level by Veteran.Levels, capped at the last level. Example: levels
                // [easy, normal, hard], Levels 1, turns "utility:a:easy" into "utility:a:normal",
                // while "hard" stays "hard".
                parts[2] = levels[System.Math.Min(levels.Count - 1,
                    index + Veteran.Levels)];
                a.Spec = string.Join(":", parts);
            }
        }
        // Income is multiplied once for each distinct enemy player, creating default rules when a
        // player has none. Example: Income 10 times 1.2 gives 12.
        foreach (int player in enemies.Select(a => a.Player).Distinct())
        {
            if (!PlayerRules.TryGetValue(player, out ScenarioPlayerRules? rules))
                PlayerRules[player] = rules = new();
            rules.Income *= Veteran.Income;
        }
    }
}

/// <summary>
/// Level steps and income multiplier for MakeVeteran; defaults are 1 step and 1.2 times income.
/// </summary>
public sealed class ScenarioVeteran
{
    public int Levels { get; set; } = 1;
    public double Income { get; set; } = 1.2;
}
