namespace Seldera.Sim;

/// <summary>
/// Player-owned powered infrastructure roles. `None` means structural only.
/// </summary>
public enum InfraRole
{
    /// <summary>
    /// None is zero, so a default-initialised role is structural only.
    /// </summary>
    None,
    Relay,
    Nodejack,
    Beacon
}
