/*
 * Records for explaining one AI decision: where its flux stood, how many placement candidates each
 * unit produced and why others were dropped, each candidate's scores and outcome, and the commands
 * issued.
 */
namespace Seldera.Sim.Ai;

public sealed class CandidateAudit
{
    public Dictionary<string, UnitCandidateAudit> Units { get; } = new();

    /// <summary>
    /// Creates the per-unit audit on first use; the assignment expression returns the new entry.
    /// </summary>
    public UnitCandidateAudit For(string id) => Units.TryGetValue(id, out var audit) ? audit : Units[id] = new();
}

public sealed class UnitCandidateAudit
{
    public bool Available { get; set; }
    public int Sampled { get; set; }
    public int LegalIgnoringFlux { get; set; }
    public int Retained { get; set; }
    public Dictionary<string, int> Rejected { get; } = new();

    /// <summary>
    /// Counts rejections per reason; a new reason starts at 1.
    /// </summary>
    public void Reject(string reason) => Rejected[reason] = Rejected.GetValueOrDefault(reason) + 1;
}

public sealed class DecisionTrace
{
    public double Time { get; init; }
    public int Player { get; init; }
    public double Flux { get; init; }
    public double IncomePerSecond { get; set; }
    public double FluxPrice { get; set; }
    public double? GoalWaitSeconds { get; set; }
    public string Outcome { get; set; } = "placements";
    public string? SavingFor { get; set; }
    public CandidateAudit Generation { get; } = new();
    public List<CandidateDecision> Candidates { get; } = new();
    public List<string> Commands { get; } = new();
    public List<string> Emergency { get; } = new();
}

public sealed class CandidateDecision
{
    /// <summary>
    /// The full candidate is kept out of serialization; the read-only properties below expose its
    /// fields in flat form instead.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public required Candidate Candidate { get; init; }
    public string Unit => Candidate.UnitId;
    public string Kind => Candidate.Kind.ToString();
    /// <summary>
    /// X, Y and Facing are null when the candidate's command is not a placement.
    /// </summary>
    public int? X => (Candidate.Command as PlaceCommand)?.X;
    public int? Y => (Candidate.Command as PlaceCommand)?.Y;
    public string? Facing => (Candidate.Command as PlaceCommand)?.Facing.ToString();
    public double Cost => Candidate.TotalCost;
    public bool Affordable => Candidate.Affordable;
    public double Threat => Candidate.Threat;
    public int TargetCount => Candidate.TargetCount;
    public double OpenTargetValue => Candidate.OpenValue;
    public string? Cover => Candidate.Cover?.UnitId;
    public double? RawScore { get; set; }
    public double? DifficultyScore { get; set; }
    public double? PurchaseScore { get; set; }
    /// <summary>
    /// Stays "not-evaluated" unless scoring sets it.
    /// </summary>
    public string Outcome { get; set; } = "not-evaluated";
}
