namespace Seldera.Sim;

/// <summary>
/// What a placement at a point requires, which influence covers it there, and whether that
/// coverage suffices.
/// </summary>
public sealed class InfluenceReport
{
    public required IReadOnlyList<InfluenceType> Required { get; init; }
    /// <summary>
    /// Number of covering sources per type. A type with no sources may simply be absent.
    /// </summary>
    public required Dictionary<InfluenceType, int> Covering { get; init; }
    public bool Satisfied { get; init; }

    public string RequiredText() => Describe(Required);

    public static string Describe(IReadOnlyList<InfluenceType> req)
    {
        if (req.Count == 0) return "nothing";
        // Any goes last and the other types keep their first-seen order, so [Fire, Any, Fire]
        // reads "2 Fire + 1 Any".
        var parts = req.GroupBy(r => r).OrderBy(g => g.Key == InfluenceType.Any ? 1 : 0)
                       .Select(g => $"{g.Count()} {g.Key}");
        return string.Join(" + ", parts);
    }

    public string CoveringText()
    {
        var parts = new List<string>();
        // Universal coverage comes from Cores, so it is shown by that name.
        foreach (var (type, n) in Covering.OrderBy(kv => kv.Key))
            if (n > 0) parts.Add(type == InfluenceType.Universal
                ? (n == 1 ? "Core" : $"{n} Core")
                : $"{n} {type}");
        return parts.Count == 0 ? "none" : string.Join(", ", parts);
    }
}

/// <summary>
/// Influence: which structures cover a point, and whether their elements meet a unit's requirements.
/// </summary>
public static class Influence
{
    /// <summary>
    /// What element a structure projects into the territory it covers, or null for ordinary
    /// structures. Balance decides which structures project and with what range.
    /// </summary>
    public static InfluenceType? SourceType(Structure s)
    {
        // With no influence range a structure projects nothing, even a Core.
        if (s.Def.InfluenceRange <= 0) return null;
        if (s.Def.Category == UnitCategory.Core) return InfluenceType.Universal;
        return s.Def.Element == null ? null : s.Def.Element.Value.ToInfluence();
    }

    /// <summary>
    /// Whether a structure lends coverage to a player: its own, or an ally's when allied
    /// influence is shared.
    /// </summary>
    public static bool CountsFor(World w, Structure source, int playerId) =>
        source.Owner == playerId ||
        (w.Data.Balance.Rules.ShareAllyInfluence && w.AreAllies(source.Owner, playerId));

    public static IEnumerable<Structure> SourcesCovering(World w, int playerId, V2 point)
    {
        foreach (var s in w.Structures)
        {
            // Dead or unfinished structures lend no coverage.
            if (s.Dead || !s.Completed) continue;
            if (SourceType(s) is not { } type || !CountsFor(w, s, playerId)) continue;
            // The range is converted to tiles, and a point exactly at the edge counts as covered.
            if (V2.Distance(s.Center, point) <= w.Data.Tiles(s.Def.InfluenceRange)) yield return s;
        }
    }

    /// <summary>
    /// Center of a size-square footprint whose top-left tile is (x, y).
    /// </summary>
    public static V2 FootprintCenter(int x, int y, int size) =>
        new(x + size * 0.5, y + size * 0.5);

    /// <summary>Coverage at <paramref name="point"/> for the requirements.</summary>
    public static InfluenceReport Check(World w, int playerId, IReadOnlyList<InfluenceType> required, V2 point)
    {
        var covering = new Dictionary<InfluenceType, int>();
        foreach (var s in SourcesCovering(w, playerId, point))
        {
            var type = SourceType(s)!.Value;
            covering[type] = covering.GetValueOrDefault(type) + 1;
        }
        return new InfluenceReport
        {
            Required = required,
            Covering = covering,
            Satisfied = IsSatisfied(required, covering)
        };
    }

    /// <summary>
    /// Each element's own sources are spent first, then Universal fills the gaps, and leftovers
    /// serve Any. Example: needing [Fire, Fire, Any] with Fire 1, Universal 1 and Water 2 gives
    /// Fire gap 1 taken by Universal, and Water spare 2 covers the Any.
    /// </summary>
    public static bool IsSatisfied(IReadOnlyList<InfluenceType> required, Dictionary<InfluenceType, int> covering)
    {
        int universal = covering.GetValueOrDefault(InfluenceType.Universal);
        int spare = 0;  // Specific members beyond what's needed may stand in for Any.

        foreach (var type in new[] { InfluenceType.Air, InfluenceType.Water, InfluenceType.Fire, InfluenceType.Earth })
        {
            int need = required.Count(r => r == type);
            int have = covering.GetValueOrDefault(type);
            int used = Math.Min(need, have);
            int gap = need - used;   // Still uncovered: the Core fills in...
            if (gap > universal) return false;
            universal -= gap;
            spare += have - used;
        }
        // Any may be met by leftover specific sources or by remaining Universal.
        return required.Count(r => r == InfluenceType.Any) <= spare + universal;
    }

    /// <summary>Snapshot of the sources covering a player; With adds a planned source without touching it.</summary>
    public sealed class Sources
    {
        private readonly List<(V2 Center, double Range, InfluenceType Type)> _list = new();
        public Sources(World w, int playerId)
        {
            foreach (var s in w.Structures)
            {
                if (s.Dead || !s.Completed || Influence.SourceType(s) is not { } type) continue;
                if (!Influence.CountsFor(w, s, playerId)) continue;
                _list.Add((s.Center, w.Data.Tiles(s.Def.InfluenceRange), type));
            }
        }
        private Sources(IEnumerable<(V2, double, InfluenceType)> list) => _list.AddRange(list);
        /// <summary>
        /// Copies into a new instance, so the original snapshot is unchanged.
        /// </summary>
        public Sources With(V2 center, double range, InfluenceType type) => new(_list.Append((center, range, type)));
        /// <summary>The same rule as <see cref="Check"/>: a point exactly at a range's edge is covered.</summary>
        public bool Satisfied(IReadOnlyList<InfluenceType> required, V2 point)
        {
            var covering = new Dictionary<InfluenceType, int>();
            foreach (var (center, range, type) in _list)
                if (V2.Distance(center, point) <= range) covering[type] = covering.GetValueOrDefault(type) + 1;
            return IsSatisfied(required, covering);
        }
    }
}
