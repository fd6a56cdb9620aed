namespace Seldera.Sim;

/// <summary>Signature flyer trait.</summary>
public enum FlyerBehavior
{
    /// <summary>
    /// Values are implicit, from 0 to 2; inserting a member renumbers the later ones.
    /// </summary>
    Skimmer,
    Stormray,
    Ashwing
}
