using System;
using System.Collections.Generic;

namespace Seldera.Sim;

/// <summary>
/// A live projectile: it travels toward a target and resolves on arrival.
/// Splitters additionally carry split and splash settings.
/// </summary>
public sealed class Projectile
{
    public int Id { get; init; }
    public int Owner { get; init; }
    public int Team { get; init; }
    public ProjectileKind Kind { get; init; }
    public int SourceId { get; init; }
    public V2 Pos { get; set; }
    public V2 PrevPos { get; set; }
    public V2 Dir { get; set; }
    public double Speed { get; init; }
    public double Traveled { get; set; }
    public double MaxDistance { get; init; }
    public double Damage { get; init; }
    /// <summary>Alternate damage value for far shots; 0 means flat Damage.</summary>
    public double DamageFar { get; init; }
    public string Visual { get; init; } = "";
    public TargetRef Target { get; init; }
    public int ExcludeId { get; init; }
    /// <summary>
    /// Stays null until set inside the assembly; Clone keeps null as null.
    /// </summary>
    public HashSet<int>? HitIds { get; internal set; }
    public bool SplitOnHit { get; init; }
    public double SplitFraction { get; init; }
    public IReadOnlyList<double> SplitDepths { get; init; } = Array.Empty<double>();
    public double SplitRange { get; init; }
    public double SplashRadius { get; init; }
    public double SplashFraction { get; init; }
    public double FuseLeft { get; set; }
    public bool Dead { get; set; }

    /// <summary>
    /// HitIds is copied into a new set so the snapshot and the live projectile record hits apart.
    /// SplitDepths stays shared.
    /// </summary>
    internal Projectile Clone()
    {
        var p = (Projectile)MemberwiseClone();
        if (HitIds != null) p.HitIds = new HashSet<int>(HitIds);
        return p;
    }
}
