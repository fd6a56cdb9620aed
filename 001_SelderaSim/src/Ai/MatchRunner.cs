using Seldera.Sim.Util;

namespace Seldera.Sim.Ai;

/// <summary>
/// One seat's setup. With no agent given it plays the "random" agent.
/// </summary>
public sealed class SeatSpec {
    public string Agent { get; set; } = "random";
    public int Team { get; set; }
    public List<Element> Elements { get; set; } = new();
    public int? MaxElements { get; set; }
    /// This seat's reasoning values (and which kind they are). Null falls back to the run-wide
    /// default, which itself falls back to wire-v1 values on a v1 match.
    public AiConfig Config { get; set; }
}

public sealed class MatchSpec {
    public ulong Seed { get; set; } = 1;
    public ulong? MapSeed { get; set; }
    public List<SeatSpec> Seats { get; set; } = new();
    /// <summary>
    /// Caps a match in sim minutes; a match that reaches it is reported through
    /// MatchResult.TimedOut.
    /// </summary>
    public double MaxMinutes { get; set; } = 50;
    /// Sim-seconds between agent decisions. Build cadence/production still run every tick.
    public double DecisionSeconds { get; set; } = 2;
}

public sealed class MatchResult {
    public ulong Seed { get; set; }
    public ulong MapSeed { get; set; }
    public double Minutes { get; set; }
    public bool TimedOut { get; set; }
    /// <summary>
    /// Stays -1 unless a winner is recorded.
    /// </summary>
    public int WinningTeam { get; set; } = -1;
    public List<PlayerResult> Players { get; set; } = new();
}

public sealed class PlayerResult {
    public int Id { get; set; }
    public string Agent { get; set; } = "";
    public int Team { get; set; }
    public List<string> Elements { get; set; } = new();
    public bool Eliminated { get; set; }
    /// <summary>
    /// -1 until the seat is eliminated.
    /// </summary>
    public double EliminatedAt { get; set; } = -1;
    public double FluxGained { get; set; }
    public double FluxSpent { get; set; }
    /// <summary>
    /// Sorted keys make enumeration order independent of the order things were placed, so repeated
    /// runs list their tallies the same way.
    /// </summary>
    public SortedDictionary<string, int> Placed { get; set; } = new();
    public int CombatPlaced { get; set; }
    public int InfraPlaced { get; set; }
    public SortedDictionary<string, int> Lost { get; set; } = new();
    public int UnitsLost { get; set; }
    /// Damage through shields, in real hit points. `FluxForced` is what the target had to
    /// buy to stay up — the same hit counts once in either, never in both.
    public SortedDictionary<string, double> DamageHp { get; set; } = new();
    public SortedDictionary<string, double> DamageFlux { get; set; } = new();
    /// Of `DamageHp`, what the target was never going to get its shield back to face.
    public SortedDictionary<string, double> CoreDamageHp { get; set; } = new();
    /// Of `DamageHp`, the share that went to air targets — a hit counts once as a unit
    /// and once as flight, so the flying numbers never add into the grand total.
    public SortedDictionary<string, double> AirDamageHp { get; set; } = new();
    public SortedDictionary<string, int> FlyersDowned { get; set; } = new();
    /// Real hit points the opponent did NOT put into this seat because it was already at
    /// zero shield when the attack came.
    public SortedDictionary<string, double> NegatedHp { get; set; } = new();
    public SortedDictionary<string, double> TowerTakenHp { get; set; } = new();
    /// Damage a tower absorbed that spent it to keep it up — looked through the health
    /// bar only, as what the opponent paid to stand it up once.
    public SortedDictionary<string, double> TowerInterceptedHp { get; set; } = new();
    /// The opponent's damage that fell on a tower after it was already at zero shield —
    /// the same onset shot the homes get, not one counted for standing it up.
    public SortedDictionary<string, double> TowerCoverHp { get; set; } = new();
    public SortedDictionary<string, int> TowerPurposes { get; set; } = new();
    /// <summary>
    /// Each list holds one entry per sim minute, indexed from the start of the match.
    /// </summary>
    public SortedDictionary<string, List<double>> DamageFluxByMinute { get; set; } = new();
    public SortedDictionary<string, List<double>> CoreDamageHpByMinute { get; set; } = new();
    /// Placements per minute, by obj id — the clearing run looks for rushes inside it.
    public SortedDictionary<string, List<int>> PlacedByMinute { get; set; } = new();
    public List<int> CombatUnitsByMinute { get; set; } = new();
    public List<int> FluxByMinute { get; set; } = new();
    public List<int> GainedByMinute { get; set; } = new();
    public List<int> BoardByMinute { get; set; } = new();
    public List<int> IncomeByMinute { get; set; } = new();
    public double Territory { get; set; }
    public double FinalScore { get; set; }
}
