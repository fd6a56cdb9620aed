/*
 * Holds one option the planner could take: the command, its cost, and many precomputed grades of
 * where it acts, what it hits and what it exposes. Features turns a fixed subset of those grades
 * into a float vector for the learned score, laid out in FeatureNames order. ToString gives a
 * one-line summary for logs.
 */
namespace Seldera.Sim.Ai;

/// <summary>One thing the planner could do, graded in advance.</summary>
public sealed record Candidate(CandidateKind Kind, Command Command, double Cost)
{
    /// <summary>
    /// Defaults to true unless a grader sets it, and Features writes it as 1 or 0.
    /// </summary>
    public bool Affordable { get; init; } = true;
    public bool Sponge { get; init; }

    /// <summary>Where it acts -- a unit, a site, the place you would hold.</summary>
    public string? UnitId { get; init; }
    public V2 Center { get; init; }

    public int TargetCount { get; init; }
    public IReadOnlyList<int> Targets { get; init; } = Array.Empty<int>();
    public double TargetValue { get; init; }
    public double TargetHp { get; init; }
    /// <summary>The damage a gun deals within the horizon, as graded.</summary>
    public double Damage { get; init; }
    public double OpenValue { get; init; }
    public double OpenHp { get; init; }
    public double OpenCore { get; init; }
    public bool HitsCore { get; init; }
    public double OpenCoreValue { get; init; }
    public double OpenCoreHp { get; init; }
    public double? CoreBlockAfter { get; init; }
    public int EnemyCover { get; init; }
    public double Threat { get; init; }
    public double PlainThreat { get; init; }
    public double Benefit { get; init; }
    public double TowardCore { get; init; }
    public double Opens { get; init; }
    public double Defends { get; init; }
    public double Route { get; init; }
    public IReadOnlyList<(Candidate Builds, IReadOnlyList<Candidate> Follow)>? Unlocks { get; init; }
    public double Menace { get; init; }
    public double OpenMenace { get; init; }
    public double Ground { get; init; }
    public double? Counterable { get; init; }
    public double DistToOwnCore { get; init; }
    public double DistToEnemyCore { get; init; }
    public double BuildSeconds { get; init; }
    public Candidate? Cover { get; init; }
    public double CoverStops { get; init; }
    /// <summary>
    /// Adds only the cover candidate's own Cost, not its TotalCost. For example, a cost of 40 with
    /// a cover costing 25 gives 65, and with no cover it gives 40.
    /// </summary>
    public double TotalCost => Cost + (Cover?.Cost ?? 0);

    /// <summary>
    /// What the learned score gets to see. Not the command itself -- the
    /// situation it would meet.
    /// </summary>
    public float[] Features()
    {
        // The vector's length comes from FeatureNames, which has 22 entries. Casting Kind to an
        // int picks one of the first slots, which the first seven names label, as a one-hot flag.
        var f = new float[FeatureNames.Length];
        f[(int)Kind] = 1;
        // The slots from 7 to 21 must stay in FeatureNames order. Moving one side without the
        // other changes what each learned weight reads.
        f[7] = (float)Cost;
        f[8] = Affordable ? 1f : 0;
        f[9] = TargetCount;
        f[10] = (float)TargetValue;
        f[11] = (float)Threat;
        f[12] = (float)Benefit;
        f[13] = (float)DistToOwnCore;
        f[14] = (float)DistToEnemyCore;
        f[15] = (float)BuildSeconds;
        f[16] = (float)TargetHp;
        f[17] = HitsCore ? 1f : 0;
        f[18] = EnemyCover;
        f[19] = (float)OpenValue;
        f[20] = (float)OpenHp;
        f[21] = (float)OpenCore;
        return f;
    }

    /// <summary>
    /// The position of each name is the index its value takes in Features.
    /// </summary>
    public static readonly string[] FeatureNames =
    {
        "tech", "nodejack", "relay", "beacon", "attack", "defend", "tower",
        "cost", "affordable", "targetCount", "targetValue", "threat", "benefit",
        "distOwnCore", "distEnemyCore", "buildSeconds",
        "targetHp", "hitsCore", "enemyCover", "openValue", "openHp", "openCore",
    };

    public override string ToString()
    {
        // Placements also show the position, the facing and a summary of targets, threat and
        // benefit.
        if (Command is PlaceCommand p)
        {
            return $"{Kind} {p.UnitId} @({p.X},{p.Y}) {p.Facing} cost {Cost:0} " +
                   $"targets {TargetCount}/{TargetValue:0} threat {Threat:0} benefit {Benefit:0}";
        }
        // Other commands show their type name with "Command" removed, so a type named MoveCommand
        // prints as "Move".
        return $"{Kind} {Command.GetType().Name.Replace("Command", "")} {UnitId} cost {Cost:0}";
    }
}
