namespace Seldera.Sim.Net;

/// <summary>The lobby's match format.</summary>
public enum LobbyMode : byte
{
    /// <summary>
    /// Values are explicit bytes, so they stay fixed if members are reordered or inserted.
    /// </summary>
    OneVsOne = 0,
    TwoVsTwo = 1,
    FreeForAll = 2
}
