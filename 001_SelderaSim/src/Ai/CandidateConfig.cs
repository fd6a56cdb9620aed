/*
 * Plain settings for candidate generation, held as the Candidates section of AiConfig and filled
 * through the public setters when the JSON is deserialized; the class has no logic of its own.
 */
namespace Seldera.Sim.Ai;

public sealed class CandidateConfig
{
    /// <summary>
    /// The properties from here down to GroundValue have no initializer, so any of them the JSON
    /// omits stays at 0 or false; giving one a nonzero default means adding an initializer.
    /// </summary>
    public double RelayCoreDefense { get; set; }
    public double NodeStake { get; set; }
    public double AnticipatedThreat { get; set; }
    public double TowerDecoy { get; set; }
    public bool TowerSponges { get; set; }
    public double TowerSpongeSeconds { get; set; }
    public double TowerDelayShare { get; set; }
    public int LineSpots { get; set; }
    public bool LauncherSafety { get; set; }
    public double LauncherAnswerSeconds { get; set; }
    public double LauncherCleanup { get; set; }
    public double LauncherGroundValue { get; set; }
    public bool OurFireByLife { get; set; }
    public bool TowerByGunLife { get; set; }
    public bool PlanBlockers { get; set; }
    public double AntiAirMenace { get; set; }
    public double TowerMenace { get; set; }
    public double RelayChainShare { get; set; }
    public double RelayRouteShare { get; set; }
    public bool RelayCountsBuilding { get; set; }
    public double RelayUnlockShare { get; set; }
    public double OwnCoreValue { get; set; }
    public double RelayCoreGround { get; set; }
    public double GroundValue { get; set; }
    /// <summary>
    /// From here on each property has a set default that applies whenever ai.json leaves the key
    /// out. The int properties, such as 24, 4, 12, 8 and 45, will not accept fractional JSON
    /// numbers.
    /// </summary>
    public int MaxPerKind { get; set; } = 24;
    public int MaxPerUnit { get; set; } = 4;
    public int TargetsConsidered { get; set; } = 12;
    public int DefendConsidered { get; set; } = 8;
    public int Angles { get; set; } = 8;
    public double LauncherDuty { get; set; } = 0.6;
    public double BeaconTargetWorth { get; set; } = 4.0;
    public int BeaconMinFreeTiles { get; set; } = 45;
    public double BeaconContestTiles { get; set; } = 36;
    public double RelayOpenValue { get; set; } = 0.025;
    public double RelayFrontTiles { get; set; } = 24;
    public bool TowersOnShotPath { get; set; } = true;
    public double LauncherStandoff { get; set; } = 0.9;
    public double MenaceShare { get; set; } = 1.0;
    public double RelayRouteThreat { get; set; } = 20;
    public int RelayUnlockRelays { get; set; } = 6;
    public double RelayGroundValue { get; set; } = 0.1;
    public double GroundFadeTiles { get; set; } = 12;
    public double GroundThreat { get; set; } = 2.0;
    public double GroundThreatFlux { get; set; } = 100;
}
