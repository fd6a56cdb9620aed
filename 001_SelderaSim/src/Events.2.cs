namespace Seldera.Sim;

/// <summary>A match ended; carries the winning team.</summary>
public sealed record GameOverEvent(int WinningTeam) : SimEvent;

/// <summary>
/// Carries no fields, because its arrival alone is the signal.
/// </summary>
public sealed record SecondElementOpenedEvent : SimEvent;
