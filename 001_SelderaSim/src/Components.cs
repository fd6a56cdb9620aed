using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim;

/// <summary>
/// A player's flux pool, tech load-out and match stats.
/// </summary>
public sealed class Player
{
    public int Id { get; init; }
    public int Team { get; init; }
    public string Name { get; init; } = "";
    public int ColorIndex { get; init; }
    public double Flux { get; set; }
    public TechState Tech { get; } = new();
    public PlayerStats Stats { get; } = new();
    public bool Eliminated { get; set; }
    public int CoreId { get; set; }
    public double LastPulseIncome { get; set; }

    /// <summary>
    /// Deep copy for snapshots. Tech and Stats are get-only and built by their initializers, so the
    /// copy fills them in place, and no array, list or dictionary is shared with the live player.
    /// </summary>
    internal Player Clone()
    {
        Player p = new()
        {
            Id = Id, Team = Team, Name = Name, ColorIndex = ColorIndex, Flux = Flux,
            Eliminated = Eliminated, CoreId = CoreId, LastPulseIncome = LastPulseIncome,
        };
        // Both arrays have MaxCommonSlots entries, so the whole load-out copies slot for slot,
        // empty slots included.
        Array.Copy(Tech.CommonSlots, p.Tech.CommonSlots, Tech.CommonSlots.Length);
        foreach (ElementTech t in Tech.Elements)
        {
            // Each element gets a new ElementTech with its own Slots array, so later edits to the
            // snapshot's slots leave the live player's load-out alone.
            ElementTech c = new() { Element = t.Element, ThirdUnlocked = t.ThirdUnlocked };
            Array.Copy(t.Slots, c.Slots, t.Slots.Length);
            p.Tech.Elements.Add(c);
        }
        // UnitsPlaced is derived from CombatPlaced and InfraPlaced, so copying those two carries
        // it over.
        p.Stats.FluxGained = Stats.FluxGained; p.Stats.FluxMined = Stats.FluxMined;
        p.Stats.FluxSpent = Stats.FluxSpent; p.Stats.CombatPlaced = Stats.CombatPlaced;
        p.Stats.InfraPlaced = Stats.InfraPlaced; p.Stats.UnitsLost = Stats.UnitsLost;
        p.Stats.EliminatedAt = Stats.EliminatedAt;
        // The values are value tuples or doubles, so copying the entries gives the snapshot
        // independent totals.
        foreach (var kv in Stats.DamageBy) p.Stats.DamageBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.SplashDamageBy) p.Stats.SplashDamageBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.AirDamageBy) p.Stats.AirDamageBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.NegatedBy) p.Stats.NegatedBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.TowerDamageBy) p.Stats.TowerDamageBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.TowerCoverBy) p.Stats.TowerCoverBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.CoreDamageBy) p.Stats.CoreDamageBy[kv.Key] = kv.Value;
        foreach (var kv in Stats.DamageByStructure) p.Stats.DamageByStructure[kv.Key] = kv.Value;
        return p;
    }
}

/// <summary>End-of-match totals, tallied as things happen.</summary>
public sealed class PlayerStats
{
    public double FluxGained { get; set; }
    public double FluxMined { get; set; }
    public double FluxSpent { get; set; }
    public int CombatPlaced { get; set; }
    public int InfraPlaced { get; set; }
    /// <summary>
    /// Computed each read, never stored, so it always equals the sum of the two counters.
    /// </summary>
    public int UnitsPlaced => CombatPlaced + InfraPlaced;
    public int UnitsLost { get; set; }
    /// <summary>Sim seconds at which the player fell, or -1.</summary>
    public double EliminatedAt { get; set; } = -1;

    /// <summary>
    /// Damage per weapon key: a combat unit's id for its own weapon, or the
    /// flyer's id for a fighter or bomb. Use DamageByUnit() to fold flyer keys
    /// into the unit that launches them.
    /// </summary>
    public Dictionary<string, (double Dmg, double Flux)> DamageBy { get; } = new();
    /// <summary>The splash part of the damage, kept apart per weapon key.</summary>
    public Dictionary<string, (double Dmg, double Flux)> SplashDamageBy { get; } = new();
    /// <summary>Hits landed on flyers, by the weapon that landed them.</summary>
    public Dictionary<string, (double Hp, int Downed)> AirDamageBy { get; } = new();
    /// <summary>Damage each weapon key inflicted that was negated.</summary>
    public Dictionary<string, (double Immune, double Shielded)> NegatedBy { get; } = new();
    /// <summary>Damage tallied per tower key.</summary>
    public Dictionary<string, (double Taken, double Intercepted)> TowerDamageBy { get; } = new();
    /// <summary>Cover amounts keyed by (tower id, covered unit, purpose).</summary>
    public Dictionary<(int Tower, string Unit, string Purpose), double> TowerCoverBy { get; } = new();
    /// <summary>Damage dealt at cores, by the weapon that hit.</summary>
    public Dictionary<string, double> CoreDamageBy { get; } = new();
    /// <summary>Damage dealt to each structure by id.</summary>
    public Dictionary<int, (double Dmg, double Flux)> DamageByStructure { get; } = new();

    /// <summary>
    /// Folds flyer keys into the launching unit and sorts the result by unit id. For example, a
    /// unit "u" at (10, 2) whose weapon launches flyer "f" at (5, 1) comes out as "u" at (15, 3).
    /// </summary>
    public SortedDictionary<string, (double Dmg, double Flux)> DamageByUnit(GameData data)
    {
        var agg = new SortedDictionary<string, (double, double)>();
        foreach (var (key, (dmg, flux)) in DamageBy)
        {
            string unit = UnitOf(data, key);
            var (d, f) = agg.GetValueOrDefault(unit);
            agg[unit] = (d + dmg, f + flux);
        }
        return agg;
    }

    /// <summary>
    /// Same folding as DamageByUnit, for core damage only. For example, "u" 4 plus its flyer "f" 6
    /// gives "u" 10.
    /// </summary>
    public SortedDictionary<string, double> CoreDamageByUnit(GameData data)
    {
        var agg = new SortedDictionary<string, double>();
        foreach (var (key, d) in CoreDamageBy)
        {
            string unit = UnitOf(data, key);
            agg[unit] = agg.GetValueOrDefault(unit) + d;
        }
        return agg;
    }

    // Flyer keys map to the unit whose weapon launches them; anything else is
    // already a unit.
    static string UnitOf(GameData data, string key)
        => data.UnitList.FirstOrDefault(u => u.Weapon?.Flyer == key)?.Id ?? key;

    /// <summary>Seconds attributed to the player — the elimination time once
    /// they're eliminated, otherwise the match time.</summary>
    public double ActiveSeconds(double matchTime) =>
        EliminatedAt >= 0 ? EliminatedAt : matchTime;
}

/// <summary>One element's slot load-out.</summary>
public sealed class ElementTech
{
    public Element Element { get; init; }
    public string?[] Slots { get; } = new string?[3];
    public bool ThirdUnlocked { get; set; }
    /// <summary>
    /// Slots always has three entries whatever count this returns; unused entries stay null.
    /// </summary>
    public int SlotCount(TechConfig cfg) => ThirdUnlocked ? cfg.ElementMaxSlots : cfg.ElementBaseSlots;
}

public sealed class TechState
{
    public const int MaxCommonSlots = 8;
    public string?[] CommonSlots { get; } = new string?[MaxCommonSlots];
    public List<ElementTech> Elements { get; } = new();
    /// <summary>
    /// Returns the first entry for the element, or null if the player has none.
    /// </summary>
    public ElementTech? Get(Element e) => Elements.FirstOrDefault(t => t.Element == e);
    public bool HasElement(Element e) => Elements.Any(t => t.Element == e);
}
