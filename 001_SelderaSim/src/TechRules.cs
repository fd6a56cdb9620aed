using System;
using System.Linq;
using Seldera.Sim.Scenarios;

namespace Seldera.Sim;

/// <summary>
/// Strategic technology: which units a player may build.
///
/// The state lives on <c>Player.Tech</c>; this class defines the rules — filling an
/// empty slot is free, replacing a chosen unit costs flux, and a second element opens
/// as the match advances. Every quote reads its costs and limits from <c>TechConfig</c>.
/// </summary>
public static class TechRules
{
    /// <param name="Allowed">True when the action may be applied now.</param>
    /// <param name="Cost">Flux the action costs (0 when free).</param>
    /// <param name="Reason">Why a rejection happened; empty on a good quote.</param>
    public readonly record struct Quote(bool Allowed, double Cost, string Reason);

    /// <summary>Quote replacing the common chassis in one of the fixed slots.</summary>
    public static Quote QuoteSetCommonSlot(World w, Player p, int slot, string unitId)
    {
        // A mission's tech lock is checked before every other rule, so its message wins over all
        // other refusals.
        if (TechnologyRestricted(w, p)) return No("Technology changes are disabled in this mission.");
        var c = w.Data.Balance.Tech;
        if (p.Eliminated) return No("Eliminated.");
        if (slot < 0 || slot >= c.CommonSlots) return No("No such slot.");
        if (!w.Data.Units.TryGetValue(unitId, out var def) || def.Category != UnitCategory.Common)
            return No("Not a common unit.");
        var current = p.Tech.CommonSlots[slot];
        if (current == unitId) return No("Already in that slot.");
        // A unit may sit in only one common slot at a time.
        if (p.Tech.CommonSlots.Contains(unitId)) return No("Already in another slot.");
        // Filling an empty slot costs nothing; replacing a chosen unit does.
        var cost = current == null ? 0 : w.Data.Flux(c.CommonSlotSwapCost);
        // Even a free fill goes through Afford, so it is refused whenever Flux is below zero.
        return Afford(p, cost);
    }

    /// <summary>
    /// Seconds into the match until a second element may be chosen.
    /// An infinite value means it never opens.
    /// </summary>
    public static double OpeningSeconds(World w)
        => w.ScenarioPolicy?.SecondElementAt
           ?? w.Data.Balance.Tech.SecondElementOpeningSeconds;

    /// <summary>True once <see cref="World.Time"/> reaches the opening moment.</summary>
    public static bool SecondElementOpen(World w)
        => w.Time + 1e-6 >= OpeningSeconds(w);

    /// <summary>True when a second element may ever be chosen in this match.</summary>
    public static bool SecondElementOpens(World w) => double.IsFinite(OpeningSeconds(w));

    /// <summary>
    /// How many elements a player may hold right now — one until the opening,
    /// the configured cap after.
    /// </summary>
    public static int ElementsAllowed(World w)
    {
        var cap = w.Data.Balance.Tech.MaxElements;
        // Math.Min keeps a configured cap of 0 at 0 before the opening. With a cap of 2 this gives
        // 1, then 2.
        return SecondElementOpen(w) ? cap : Math.Min(1, cap);
    }

    /// <summary>
    /// Element cap for one player: the seat's own cap in a mission, still bounded by
    /// the game-wide <see cref="ElementsAllowed(World)"/>.
    /// </summary>
    public static int ElementsAllowed(World w, Player p)
    {
        var seat = w.ScenarioPolicy?.SeatOf(p.Id);
        // A seat cap can only lower the game-wide cap, never raise it.
        return seat?.MaxElements is { } own
            ? Math.Min(own, ElementsAllowed(w))
            : ElementsAllowed(w);
    }

    /// <summary>
    /// The opening moment as a clock — "05:00" — or "--:--" when it never opens.
    /// </summary>
    public static string OpeningClock(World w)
    {
        if (!SecondElementOpens(w)) return "--:--";
        // Rounding up keeps a fractional moment from showing early: 299.5 becomes 300, which is
        // "05:00". Minutes are not wrapped into hours, so 3725 gives "62:05".
        var s = (int)Math.Ceiling(OpeningSeconds(w));
        return $"{s / 60:00}:{s % 60:00}";
    }

    /// <summary>Quote taking a new element.</summary>
    public static Quote QuoteChooseElement(World w, Player p, Element e)
    {
        if (!Enum.IsDefined(e)) return No("Unknown element.");
        if (TechnologyRestricted(w, p)) return No("Technology changes are disabled in this mission.");
        var c = w.Data.Balance.Tech;
        if (p.Eliminated) return No("Eliminated.");
        if (p.Tech.HasElement(e)) return No($"{e} is already active.");
        // The seat limit is tested before the game-wide one, so a mission seat gets its own
        // message.
        if (w.ScenarioPolicy?.SeatOf(p.Id)?.MaxElements is { } own && p.Tech.Elements.Count >= own)
            return No($"This mission allows {own} element{(own == 1 ? "" : "s")}.");
        if (p.Tech.Elements.Count >= ElementsAllowed(w))
        {
            // Reaching the configured cap is one story, an earlier block is another —
            // the latter names the moment the second element opens.
            return p.Tech.Elements.Count < c.MaxElements
                ? SecondElementOpens(w)
                    ? No("The second element opens at " + OpeningClock(w) + ".")
                    : No("No second element in this mission.")
                : No($"Already {c.MaxElements} elements.");
        }
        // Taking an element is free.
        return Afford(p, 0);
    }

    /// <summary>Quote paying for an element's third slot.</summary>
    public static Quote QuoteUnlockThirdSlot(World w, Player p, Element e)
    {
        if (TechnologyRestricted(w, p)) return No("Technology changes are disabled in this mission.");
        if (!Enum.IsDefined(e)) return No("Unknown element.");
        var c = w.Data.Balance.Tech;
        if (p.Eliminated) return No("Eliminated.");
        var et = p.Tech.Get(e);
        if (et == null) return No($"{e} is not active.");
        if (et.ThirdUnlocked) return No("Already unlocked.");
        if (!c.HasThirdSlotUnlock) return No("Every slot is already open.");
        return Afford(p, w.Data.Flux(c.ThirdSlotCost));
    }

    /// <summary>Quote placing a unit of one element in one of its slots.</summary>
    public static Quote QuoteSetElementSlot(World w, Player p, Element e, int slot, string unitId)
    {
        if (TechnologyRestricted(w, p)) return No("Technology changes are disabled in this mission.");
        if (!Enum.IsDefined(e)) return No("Unknown element.");
        var c = w.Data.Balance.Tech;
        if (p.Eliminated) return No("Eliminated.");
        var et = p.Tech.Get(e);
        if (et == null) return No($"{e} is not active.");
        // Any index outside the element's current slot count, negative ones included, reads as
        // locked.
        if (slot < 0 || slot >= et.SlotCount(c)) return No("Slot is locked.");
        if (!w.Data.Units.TryGetValue(unitId, out var def)
            || def.Category != UnitCategory.Elemental || def.Element != e)
            return No($"Not a {e} unit.");
        if (et.Slots[slot] == unitId) return No("Already in that slot.");
        if (et.Slots.Contains(unitId)) return No("Already in another slot.");
        // Same pricing as common slots: an empty slot is filled free, and an occupied one costs
        // the swap fee.
        var cost = et.Slots[slot] == null ? 0 : w.Data.Flux(c.ElementSlotSwapCost);
        return Afford(p, cost);
    }

    /// <summary>
    /// Put the next default-order unit into any empty slot. Occupied slots are never
    /// touched.
    /// </summary>
    public static void FillEmptySlots(World w, Player p)
    {
        var c = w.Data.Balance.Tech;

        var commonSlots = p.Tech.CommonSlots;
        // Units already placed are left out of the queue, so a fill never duplicates one. Slots
        // stay null once the queue runs dry.
        var queue = new System.Collections.Generic.Queue<string>(
            w.Data.DefaultOrder("common").Where(id => !commonSlots.Contains(id)));
        // Bounded by both the configured count and the array length, so neither can overrun the
        // other.
        for (var i = 0; i < Math.Min(c.CommonSlots, commonSlots.Length) && queue.Count > 0; i++)
            if (commonSlots[i] == null) commonSlots[i] = queue.Dequeue();

        foreach (var et in p.Tech.Elements)
        {
            var unitSetKey = GameData.UnitSetKey(et.Element);
            var elementSetQueue = new System.Collections.Generic.Queue<string>(
                w.Data.DefaultOrder(unitSetKey).Where(id => !et.Slots.Contains(id)));
            for (var i = 0; i < Math.Min(et.SlotCount(c), et.Slots.Length) && elementSetQueue.Count > 0; i++)
                if (et.Slots[i] == null) et.Slots[i] = elementSetQueue.Dequeue();
        }
    }

    /// <summary>
    /// Apply any of the four technology commands.
    /// <list type="bullet">
    /// <item><c>SetCommonSlot { Slot, UnitId }</c></item>
    /// <item><c>ChooseElement { Element }</c></item>
    /// <item><c>UnlockThirdSlot { Element }</c></item>
    /// <item><c>SetElementSlot { Element, Slot, UnitId }</c></item>
    /// </list>
    /// </summary>
    public static (bool ok, string message) Apply(World w, Command cmd)
    {
        var p = w.PlayerById(cmd.PlayerId);
        switch (cmd)
        {
            case SetCommonSlotCommand sc:
            {
                var q = QuoteSetCommonSlot(w, p, sc.Slot, sc.UnitId);
                if (!q.Allowed) return (false, q.Reason);
                // Quote and apply happen in one call, so the charge is exactly the quoted cost.
                p.Flux -= q.Cost;
                p.Tech.CommonSlots[sc.Slot] = sc.UnitId;
                // Slot numbers are shown 1-based.
                return (true, $"Workshop slot {sc.Slot + 1}: {w.Data.Units[sc.UnitId].Name}");
            }
            case ChooseElementCommand ce:
            {
                var q = QuoteChooseElement(w, p, ce.Element);
                if (!q.Allowed) return (false, q.Reason);
                p.Flux -= q.Cost;
                p.Tech.Elements.Add(new ElementTech { Element = ce.Element });
                // This runs after the Add, so the new element's slots get defaults too.
                if (w.Data.Balance.Tech.AutoFillSlots) FillEmptySlots(w, p);
                return (true, $"{ce.Element} technology activated");
            }
            case UnlockThirdSlotCommand ut:
            {
                var q = QuoteUnlockThirdSlot(w, p, ut.Element);
                if (!q.Allowed) return (false, q.Reason);
                p.Flux -= q.Cost;
                // The quote has already refused an inactive element, so Get cannot be null here.
                p.Tech.Get(ut.Element)!.ThirdUnlocked = true;
                if (w.Data.Balance.Tech.AutoFillSlots) FillEmptySlots(w, p);
                return (true, $"{ut.Element}: third slot unlocked");
            }
            case SetElementSlotCommand es:
            {
                var q = QuoteSetElementSlot(w, p, es.Element, es.Slot, es.UnitId);
                if (!q.Allowed) return (false, q.Reason);
                p.Flux -= q.Cost;
                p.Tech.Get(es.Element)!.Slots[es.Slot] = es.UnitId;
                return (true, $"{es.Element} slot {es.Slot + 1}: {w.Data.Units[es.UnitId].Name}");
            }
            default:
                // An unrecognised command is refused and charges nothing.
                return (false, "Unknown command.");
        }
    }

    /// <summary>Refuse with no cost.</summary>
    static Quote No(string reason) => new(false, 0, reason);

    /// <summary>
    /// With no scenario policy, technology is never restricted.
    /// </summary>
    static bool TechnologyRestricted(World w, Player p)
        => w.ScenarioPolicy is { } policy && !policy.TechnologyAllowed(p.Id);

    static Quote Afford(Player p, double cost)
        => p.Flux >= cost ? new(true, cost, "") : new(false, cost, $"Not enough Flux (need {cost:0}).");
}
