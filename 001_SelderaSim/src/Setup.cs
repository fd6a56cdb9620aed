using System.Collections.Generic;

namespace Seldera.Sim;

/// <summary>How one human side is configured pre-match.</summary>
public sealed class PlayerSetup
{
    /// <summary>Multiplayer slot, or -1 when unassigned.</summary>
    public int Slot { get; set; } = -1;
    public string Name { get; set; } = "Player";
    public int Team { get; set; }
    public int ColorIndex { get; set; }
}

public sealed class MatchSetup
{
    /// <summary>
    /// Starts as an empty list, not null; the setter lets the whole list be replaced.
    /// </summary>
    public List<PlayerSetup> Players { get; set; } = new();
    /// <summary>Pre-match countdown in seconds.</summary>
    public double CountdownSeconds { get; set; }
    /// <summary>The sim's random seed.</summary>
    public ulong Seed { get; set; } = 1;
}
