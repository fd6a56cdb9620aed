/*
 * Holds the settable stats of one flier kind, as listed in UnitsFile.Flyers; any value left unset
 * keeps the default shown here.
 */
namespace Seldera.Sim;

public sealed class FlyerDef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public FlyerBehavior Behavior { get; set; }
    public double Hp { get; set; } = 1;
    public double Speed { get; set; } = 3;       // Tiles/sec
    public double ShotInterval { get; set; } = 1;     // Seconds between flier shots
    public int Shots { get; set; } = 6;
    public double LifetimeSeconds { get; set; } = 16;
    public double SearchArcDegrees { get; set; } = 120;
    public double SearchRange { get; set; } = 7;
    /// <summary>
    /// Nullable, so an unset value stays distinct from zero, unlike the other numeric stats, which
    /// fall back to their initializers.
    /// </summary>
    public double? LifeOnKillSeconds { get; set; }
    public double Dps { get; set; }
    public double SplashRadiusTiles { get; set; } = 0;
    public double SplashFraction { get; set; } = 0;
}
