/*
 * Describes the utility AI's tuning: global horizons, thresholds and toggles, plus two named
 * tables, one of Personality entries and one of Difficulty entries. Every class here is a plain
 * settable bag with initializer defaults, so keys missing from ai.json keep those defaults, and
 * none of them validates its values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Seldera.Sim.Ai;

/// <summary>
/// One named style in the Personalities table. The double multipliers default to 1.0, so a
/// personality written as an empty object keeps every multiplier at 1.0.
/// </summary>
public sealed class Personality
{
    /// <summary>
    /// These five are nullable, so an unset value (null) can be told apart from an explicit 0; four
    /// of the names also appear as settings in CandidateConfig or UtilityConfig.
    /// </summary>
    public double? TowerFollowUpShare { get; set; }
    public double? AnticipatedThreat { get; set; }
    public double? NodeStake { get; set; }
    public double? TowerDelayShare { get; set; }
    public double? SecondElementShare { get; set; }
    public double Economy { get; set; } = 1.0;
    public double Expansion { get; set; } = 1.0;
    public double Aggression { get; set; } = 1.0;
    public double Defense { get; set; } = 1.0;
    public double Towers { get; set; } = 1.0;
    public double AntiAir { get; set; } = 1.0;
    public double Menace { get; set; } = 1.0;
    public double CoreDefense { get; set; } = 1.0;
    public double CoreHunger { get; set; } = 1.0;
    public double Push { get; set; } = 1.0;
    public double Beacons { get; set; } = 1.0;
    public double RelayHunter { get; set; } = 1.0;
    public double Ground { get; set; } = 1.0;
    public double Aerial { get; set; } = 1.0;
    public List<Element> Elements { get; set; } = new();
    /// <summary>
    /// Both role lists default to three entries in the order shown, and the same role name can
    /// appear in both, as attacker and tower do.
    /// </summary>
    public List<string> SlotRoles { get; set; } = new() { "attacker", "launcher", "tower" };
    public List<string> CommonRoles { get; set; } = new() { "attacker", "antiAir", "tower" };
}

/// <summary>
/// One row of the Difficulties table. IdleChance, the Blunder settings and Overlook default to 0 or
/// false; a row that omits DecisionSeconds, Noise or MaxActions gets 3.0, 0.15 and 2.
/// </summary>
public sealed class Difficulty
{
    public double IdleChance { get; set; }
    public double Blunder { get; set; }
    public double BlunderSeconds { get; set; }
    public bool BlunderGoals { get; set; }
    public double Overlook { get; set; }
    public double DecisionSeconds { get; set; } = 3.0;
    public double Noise { get; set; } = 0.15;
    public int MaxActions { get; set; } = 2;
}

public sealed class UtilityConfig
{
    /// <summary>How much of the future you care about, in seconds.</summary>
    public double HorizonSeconds { get; set; } = 120;
    public double OpeningSeconds { get; set; } = 120;
    /// <summary>An element is only committed once the budget covers this fraction of its total
    /// gap, so expensive elements are saved toward rather than topped up from.</summary>
    public double SaveRatio { get; set; } = 0.6;
    /// <summary>Expected flux income within this many seconds counts as budget on top of the
    /// bank when judging <see cref="SaveRatio"/>.</summary>
    public double SaveSeconds { get; set; } = 40;
    public double PatienceSeconds { get; set; } = 40;
    public bool PatienceByEfficiency { get; set; }
    public bool OnePerJob { get; set; } = true;
    public bool VolleyLines { get; set; }
    public bool MenaceByTime { get; set; }

    /// <summary>
    /// The emergency group is 0 or false by default, apart from a 60 s rollout, 4 options and a
    /// round every 3 s.
    /// </summary>
    public double EmergencySeconds { get; set; }
    public bool EmergencyInRange { get; set; }
    public bool EmergencyBuilding { get; set; }
    public bool EmergencyPlayOn { get; set; }
    public double EmergencyRolloutSeconds { get; set; } = 60;
    /// <summary>How many of the top alternatives each emergency round rolls out.</summary>
    public int EmergencyOptions { get; set; } = 4;
    public double EmergencyEverySeconds { get; set; } = 3;
    public double EconomyCoreHorizon { get; set; }
    public double FluxPrice { get; set; } = 0.5;
    public double ReactionSeconds { get; set; } = 40;
    public bool AntiAirByPower { get; set; } = true;
    public bool RelayUsefulLife { get; set; } = true;

    public double CoreValue { get; set; } = 2500d;
    public double BankComfort { get; set; } = 150d;
    public double BankScale { get; set; } = 300d;
    public double TowerWorth { get; set; } = 1.0;
    public double PushPerTile { get; set; } = 3.0;
    public double ClearShare { get; set; } = 1.0;

    /// <summary>
    /// This block mixes off-by-default toggles and zero thresholds with a few set values, such as a
    /// 240 s StallSeconds and a StallPushPerTile of 6.0, twice PushPerTile's 3.0.
    /// </summary>
    public double FailedLaneSeconds { get; set; }
    public double CoreBlockSeconds { get; set; }
    public bool CommitGoal { get; set; }
    public double CommitStickiness { get; set; }
    public bool CommitLetsEfficientGo { get; set; }
    public bool CounterSafety { get; set; }
    public double AntiAirNeedPerLauncher { get; set; }
    public bool LifeHazards { get; set; }
    public bool LauncherFlight { get; set; }
    public bool LauncherAirInOrder { get; set; }
    public double LauncherAirReaction { get; set; }
    public double TowerLifeSeconds { get; set; }
    public bool RealizedInCap { get; set; }
    public bool LauncherAirArcs { get; set; } = true;
    public bool LauncherSplash { get; set; }
    public int OpeningRelaysAtOnce { get; set; } = 1;
    public double StallSeconds { get; set; } = 240;
    public double StallPushPerTile { get; set; } = 6.0;
    public double LauncherVsAntiAir { get; set; } = 0.35;

    public Dictionary<string, double> Realized { get; set; } = new();
    public double FollowUpSeconds { get; set; } = 120;
    public double FollowUpShare { get; set; }
    public double SecondElementShare { get; set; } = 0.5;
    public double ElementMixValue { get; set; } = 60;
    public double CommonWorth { get; set; } = 1.0;

    /// <summary>
    /// Only the balanced personality is built in, with every setting at its Personality default.
    /// </summary>
    public Dictionary<string, Personality> Personalities { get; set; } = new()
    {
        ["balanced"] = new() { },
    };
    /// <summary>
    /// From novice to hard, DecisionSeconds falls 7.8, 6.3, 6.2, 4.3, 1.5 and Noise falls 0.57,
    /// 0.48, 0.42, 0.25, 0.0, while MaxActions rises from 1 to 3. Hard sets no IdleChance, so it
    /// stays 0. The balanced and hard keys match the second and third parts of SearchConfig's
    /// default RolloutAgent string.
    /// </summary>
    public Dictionary<string, Difficulty> Difficulties { get; set; } = new()
    {
        ["novice"]   = new() { DecisionSeconds = 7.8, Noise = 0.57, MaxActions = 1, IdleChance = 0.33 },
        ["casual"]   = new() { DecisionSeconds = 6.3, Noise = 0.48, MaxActions = 1, IdleChance = 0.25 },
        ["normal"]   = new() { DecisionSeconds = 6.2, Noise = 0.42, MaxActions = 2, IdleChance = 0.24 },
        ["advanced"] = new() { DecisionSeconds = 4.3, Noise = 0.25, MaxActions = 2, IdleChance = 0.07 },
        ["hard"]     = new() { DecisionSeconds = 1.5, Noise = 0.0,  MaxActions = 3 },
    };
}
