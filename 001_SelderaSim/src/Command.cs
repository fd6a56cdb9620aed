namespace Seldera.Sim;

/// <summary>
/// A player's intent for a tick. Carries no clock: the tick is the index it occupies in the ordered
/// command stream, which is what makes commands replayable.
/// </summary>
public abstract record Command(int PlayerId);

/// <summary>
/// Records compare by value, so commands with equal fields are equal; only stream position
/// separates their ticks.
/// </summary>
public sealed record PlaceCommand(int PlayerId, string UnitId, int X, int Y, Facing Facing)
    : Command(PlayerId);

public sealed record ChooseElementCommand(int PlayerId, Element Element) : Command(PlayerId);

public sealed record SetCommonSlotCommand(int PlayerId, int Slot, string UnitId)
    : Command(PlayerId);

public sealed record UnlockThirdSlotCommand(int PlayerId, Element Element) : Command(PlayerId);
