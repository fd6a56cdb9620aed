/*
 * Immutable command record carrying a player id, element, slot index and unit id.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldera.Sim;

public sealed record SetElementSlotCommand(int PlayerId, Element Element, int Slot, string UnitId)
    : Command(PlayerId);
