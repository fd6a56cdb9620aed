namespace Seldera.Sim;

/// <summary>
/// A weapon's targeting + delivery mode.
/// </summary>
public enum WeaponMode
{
    /// <summary>
    /// Direct is zero, so it is the default for an unset mode.
    /// </summary>
    Direct,
    Ramp,
    Pierce,
    Split,
    Volley,
    Launcher
}
