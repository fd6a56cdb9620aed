namespace Seldera.Sim;

/// <summary>
/// Projectile resolution style.
/// </summary>
public enum ProjectileKind
{
    /// <summary>
    /// Direct is zero, so it is the default for an unset kind.
    /// </summary>
    Direct,
    FirstContact,
    Pierce,
    AntiAir,
    Aerial,
    Bomb
}
