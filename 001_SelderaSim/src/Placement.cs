namespace Seldera.Sim;

/// <summary>
/// Why [Place here] is (or isn't) offered. Collects every blocking reason, so the UI can show them
/// all instead of the first.
/// </summary>
public sealed class PlacementResult
{
    /// <summary>
    /// Kept in the order the checks run. Primary takes the lowest enum value, not the first one
    /// added.
    /// </summary>
    public List<PlaceError> Errors { get; } = new();
    public InfluenceReport? Influence { get; set; }
    public double Cost { get; set; }
    public double BuildTime { get; set; }

    /// <summary>Shown when Errors contains ScenarioRestricted — the mission's own words.</summary>
    public string? RestrictionReason { get; set; }

    public bool Ok => Errors.Count == 0;

    /// <summary>The value most worth reporting when there are several.</summary>
    public PlaceError? Primary => Errors.Count == 0 ? null : Errors.Min();

    /// <summary>
    /// Influence and Cost must be set before this is called, because MissingInfluence and
    /// InsufficientFlux read them.
    /// </summary>
    public string Message(PlaceError e) => e switch
    {
        PlaceError.Eliminated => "You have been eliminated.",
        PlaceError.NotAvailable => "Unit not available — pick it in a tech slot first.",
        PlaceError.OutOfBounds => "Outside the map.",
        PlaceError.NotOnLand => "Must be built on land.",
        PlaceError.NeedsResourceNode => "Must be built on an Arcite Crystal.",
        PlaceError.NodeTaken => "That Arcite Crystal already has a Nodejack.",
        PlaceError.OnResourceNode => "Only Nodejacks can be built on Arcite Crystals.",
        PlaceError.Occupied => "Space is occupied.",
        PlaceError.Rubble => "Rubble is still being cleared here.",
        PlaceError.EnemyIsland => "An enemy controls this island.",
        PlaceError.MissingInfluence =>
            Influence == null ? "Insufficient influence."
                              : $"Requires {Influence.RequiredText()} — insufficient influence (have: {Influence.CoveringText()}).",
        PlaceError.InsufficientFlux => $"Not enough Flux (need {Cost:0}).",
        PlaceError.ScenarioRestricted => RestrictionReason ?? "This training pad is reserved for another unit.",
        _ => e.ToString()
    };

    /// <summary>
    /// Empty when nothing blocks the placement.
    /// </summary>
    public string PrimaryMessage => Primary is { } p ? Message(p) : "";
}

/// <summary>
/// Placement rules, and the overlay the build ghost shows: is a footprint LEGAL (on land, clear, in
/// range), and can it be AFFORDED (flux + matching influence).
/// </summary>
public static class Placement
{
    /// <summary>Why the scenario is refusing this build, or null.</summary>
    private static string? ScenarioRestriction(World w, int playerId, UnitDef def, int x, int y)
    {
        // Without a scenario policy there are no mission limits or build zones.
        var policy = w.ScenarioPolicy;
        if (policy == null) return null;
        // Counts every living structure of this unit, finished or not, so one still under
        // construction already uses up a limit of 1.
        if (policy.SeatOf(playerId)?.Limits.TryGetValue(def.Id, out var limit) == true &&
            w.Structures.Count(s => !s.Dead && s.Owner == playerId && s.Def.Id == def.Id) >= limit)
            return $"This mission allows {limit} {def.Name}{(limit == 1 ? "" : "s")} at a time.";
        // A seat limit alone can refuse, even when the policy defines no build zones.
        if (policy.BuildZones is not { } zones) return null;
        // Covers the whole footprint, so overlapping a zone by a single tile puts the build under
        // that zone's rules.
        var rect = new RectD(x, y, x + def.Footprint, y + def.Footprint);
        foreach (var zone in zones)
        {
            // A zone with no player of its own belongs to the policy's player.
            if ((zone.Player ?? policy.Player) != playerId) continue;
            if (!rect.Overlaps(new RectD(zone.Area.X, zone.Area.Y, zone.Area.X + zone.Area.Width, zone.Area.Y + zone.Area.Height))) continue;
            // The first overlapping zone that refuses decides, and a zone refuses any unit it
            // doesn't list.
            if (!zone.AllowedUnits.Contains(def.Id)) return zone.Message;
            // The required unit must be finished and alive. When RequiresArea is given, the
            // structure's top-left tile must lie inside it.
            if (zone.RequiresUnit is { } req &&
                !w.Structures.Any(s => !s.Dead && s.Completed && s.Owner == playerId && s.Def.Id == req &&
                    (zone.RequiresArea == null || zone.RequiresArea.Contains(s.X, s.Y))))
                return zone.Message;
        }
        return null;
    }

    /// <summary>
    /// The footprint's top-left tile for a footprint of the given size centered on the selected tile.
    /// </summary>
    public static (int X, int Y) TopLeftFromCenterTile(int tileX, int tileY, int size) =>
        (tileX - (size - 1) / 2, tileY - (size - 1) / 2);

    public static bool IsAvailable(World w, Player p, UnitDef def)
    {
        // The scenario's layer comes first: an override unit is available no matter what the
        // tech slots hold; a locked unit is not, whatever the slots hold.
        var policy = w.ScenarioPolicy;
        // The policy only bends availability for its own player. Everyone else falls through to
        // the tech slots.
        if (policy != null && policy.Player == p.Id)
        {
            // In override mode the allowed list is all that counts, but a Core stays unavailable
            // even if the list names it.
            if (policy.OverrideUnits)
                return def.Category != UnitCategory.Core && policy.AllowedUnits.Contains(def.Id);
            if (policy.LockedUnits.Contains(def.Id)) return false;
        }

        var tech = p.Tech;
        switch (def.Category)
        {
            case UnitCategory.Core:
                // The Core is never offered by the build menu.
                return false;
            case UnitCategory.Infrastructure:
                // The Relay belongs to its element: it's available exactly while that element is chosen.
                return def.Role != InfraRole.Relay || (def.Element is { } relayElement && tech.HasElement(relayElement));
            case UnitCategory.Common:
                return tech.CommonSlots.Contains(def.Id);
            case UnitCategory.Elemental:
                // Available while one of the element's open slots holds the unit.
                if (def.Element is not { } element || tech.Get(element) is not { } elemental) return false;
                // Only the first SlotCount slots are open. A unit sitting in a slot beyond that
                // count is not available.
                var slots = elemental.SlotCount(w.Data.Balance.Tech);
                for (int i = 0; i < slots; i++)
                    if (elemental.Slots[i] == def.Id) return true;
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Production time at a tile: longer the farther the footprint's center is from the player's
    /// Core, up to the balance's cap.
    /// </summary>
    public static double BuildTime(World w, Player p, UnitDef def, int x, int y)
    {
        // Example: with 5 free tiles, 0.1 per tile and a cap of 3, a center 15 tiles from the Core
        // gives 1 + 10 * 0.1 = 2x the build seconds.
        var cfg = w.Data.Balance.Construction;
        double mult = 1;
        var core = w.GetStructure(p.CoreId);
        // Without a Core the multiplier stays 1.
        if (core != null)
        {
            double d = V2.Distance(core.Center, Influence.FootprintCenter(x, y, def.Footprint));
            mult = Math.Min(cfg.MaxDistanceMultiplier, 1 + Math.Max(0, d - cfg.DistanceFreeTiles) * cfg.DistanceFactorPerTile);
        }
        return def.BuildSeconds * mult;
    }

    /// <summary>Every legality question, flux aside — over a board when given one, else the per-call scans. False when the footprint can't stand here at all.</summary>
    public static bool LegalIgnoringFlux(World w, int playerId, UnitDef def, int x, int y, Board? board = null)
    {
        // Checked first, since it needs no tile access.
        if (ScenarioRestriction(w, playerId, def, x, y) != null) return false;
        var map = w.Map;
        int s = def.Footprint;
        // Bounds come before any tile lookup, because Occupancy is indexed directly and would read
        // outside the grid.
        if (x < 0 || y < 0 || x + s > map.Width || y + s > map.Height) return false;
        // The tile under the footprint's center must be land: for an even size, the tile
        // northwest of the center.
        var c = Influence.FootprintCenter(x, y, s);
        // For size 3 at (10,10) the center is 11.5, giving tile 11, the middle one. For size 2 the
        // center is 11, so 10.5 gives tile 10, the northwest of the four.
        int centerTileX = (int)Math.Floor(c.X - (s % 2 == 0 ? 0.5 : 0));
        int centerTileY = (int)Math.Floor(c.Y - (s % 2 == 0 ? 0.5 : 0));
        if (!map.IsLand(centerTileX, centerTileY)) return false;

        // Water tiles the footprint may keep.
        int water = 0;
        for (int dy = 0; dy < s; dy++)
            for (int dx = 0; dx < s; dx++)
            {
                // Any non-zero occupancy under the footprint rejects the build.
                if (w.Occupancy[map.Index(x + dx, y + dy)] != 0) return false;
                if (!map.IsLand(x + dx, y + dy)) water++;
            }
        // Besides the center tile, at most MaxGapTiles(s) tiles may be water.
        if (water > w.Data.MaxGapTiles(s)) return false;

        if (def.Role == InfraRole.Nodejack)
        {
            // A node whose NodejackId points at a structure that no longer exists counts as free.
            var node = w.NodeAtTile(x, y);  // The Nodejack's origin is the node's own tile.
            if (node == null || node.X != x || node.Y != y ||
                (node.NodejackId != 0 && w.GetStructure(node.NodejackId) != null)) return false;
        }
        else
        {
            // Nodejacks are the only buildings on a node tile.
            for (int dy = 0; dy < s; dy++)
                for (int dx = 0; dx < s; dx++)
                    if (w.NodeAtTile(x + dx, y + dy) != null) return false;
        }

        var player = w.PlayerById(playerId);
        if (player.Eliminated || !IsAvailable(w, player, def)) return false;

        // A footprint over rubble can't be built until the rubble is cleared.
        if (w.RubbleOverlaps(new RectD(x, y, x + s, y + s))) return false;

        // Island control: buildable on unclaimed or self-controlled islands; an island held
        // by an enemy takes nothing, unless allies may build there.
        int tileIsland = map.Island(centerTileX, centerTileY);
        IReadOnlyCollection<int> ctrl;
        // A negative island id has no entry and counts as unclaimed.
        if (board != null)
            ctrl = tileIsland >= 0 && board.Controllers.TryGetValue(tileIsland, out var listed) ? listed : Array.Empty<int>();
        else
            ctrl = w.ControllersOf(tileIsland);
        // An empty controller list means the island is unclaimed, so anyone may build.
        if (ctrl.Count > 0 && !ctrl.Contains(playerId))
        {
            if (!(w.Data.Balance.Rules.AllowBuildOnAllyIslands && ctrl.Any(c => w.AreAllies(c, playerId))))
                return false;
        }

        // Coverage is measured at the footprint center, either from the board snapshot or from a
        // fresh scan.
        return board == null
            ? Influence.Check(w, playerId, def.Requires, c).Satisfied
            : board.Influence.Satisfied(def.Requires, c);
    }

    /// <summary>Full overlay: legality + affordability. Errors accumulate so the adviser can show "no Flux AND no coverage" at once.</summary>
    public static PlacementResult Validate(World w, int playerId, UnitDef def, int x, int y)
    {
        // Unlike LegalIgnoringFlux, every check runs and adds its error. Only out-of-bounds stops
        // early.
        var player = w.PlayerById(playerId);
        var result = new PlacementResult { Cost = w.Data.CostOf(def) };
        int s = def.Footprint;
        var map = w.Map;

        if (player.Eliminated) result.Errors.Add(PlaceError.Eliminated);
        if (!IsAvailable(w, player, def)) result.Errors.Add(PlaceError.NotAvailable);
        if (ScenarioRestriction(w, playerId, def, x, y) is { } why)
        {
            result.Errors.Add(PlaceError.ScenarioRestricted);
            result.RestrictionReason = why;
        }

        // The tile loops below would index off the grid, so the result returns here with no
        // Influence and a BuildTime of 0.
        if (x < 0 || y < 0 || x + s > map.Width || y + s > map.Height)
        {
            result.Errors.Add(PlaceError.OutOfBounds);
            return result;
        }

        var c = Influence.FootprintCenter(x, y, s);
        var rect = new RectD(x, y, x + s, y + s);
        int water = 0;
        for (int dy = 0; dy < s; dy++)
            for (int dx = 0; dx < s; dx++)
                if (!map.IsLand(x + dx, y + dy)) water++;
        // Only the tile under the footprint's center must be land: an odd footprint's own
        // middle tile, an even one's tile northwest of the center.
        // The rest may stand on water up to the balance allowance.
        int centerTileX = (int)Math.Floor(c.X - (s % 2 == 0 ? 0.5 : 0));
        int centerTileY = (int)Math.Floor(c.Y - (s % 2 == 0 ? 0.5 : 0));
        // NotOnLand covers both a water center tile and too much water overall.
        if (!map.IsLand(centerTileX, centerTileY) || water > w.Data.MaxGapTiles(s)) result.Errors.Add(PlaceError.NotOnLand);

        if (def.Role == InfraRole.Nodejack)
        {
            var node = w.NodeAtTile(x, y);
            // A node that is missing or not at the origin reports NeedsResourceNode only.
            // NodeTaken can't be reported alongside it.
            if (node == null || node.X != x || node.Y != y) result.Errors.Add(PlaceError.NeedsResourceNode);
            else if (node.NodejackId != 0 && w.GetStructure(node.NodejackId) != null) result.Errors.Add(PlaceError.NodeTaken);
        }
        else
        {
            bool onNode = false;
            for (int dy = 0; dy < s && !onNode; dy++)
                for (int dx = 0; dx < s && !onNode; dx++)
                    if (w.NodeAtTile(x + dx, y + dy) != null) onNode = true;
            if (onNode) result.Errors.Add(PlaceError.OnResourceNode);
        }

        bool occupied = false;
        for (int dy = 0; dy < s && !occupied; dy++)
            for (int dx = 0; dx < s && !occupied; dx++)
                if (w.Occupancy[map.Index(x + dx, y + dy)] != 0) occupied = true;
        if (occupied) result.Errors.Add(PlaceError.Occupied);
        if (w.RubbleOverlaps(rect)) result.Errors.Add(PlaceError.Rubble);

        // Same center tile as LegalIgnoringFlux, so both paths judge control identically.
        int island = map.Island(centerTileX, centerTileY);
        var controllers = w.ControllersOf(island);
        if (controllers.Count > 0 && !controllers.Contains(playerId))
        {
            if (!(w.Data.Balance.Rules.AllowBuildOnAllyIslands && controllers.Any(c => w.AreAllies(c, playerId))))
            result.Errors.Add(PlaceError.EnemyIsland);
        }

        result.Influence = Influence.Check(w, playerId, def.Requires, Influence.FootprintCenter(x, y, def.Footprint));
        if (!result.Influence.Satisfied) result.Errors.Add(PlaceError.MissingInfluence);

        // Flux is the only check this method adds beyond LegalIgnoringFlux.
        if (player.Flux < result.Cost) result.Errors.Add(PlaceError.InsufficientFlux);

        // Computed even when errors exist, so the overlay can still show the time.
        result.BuildTime = BuildTime(w, player, def, x, y);
        return result;
    }
    /// <summary>
    /// Gathers a player's influence sources and island controllers once, so many placements can be
    /// tested without rescanning the world.
    /// </summary>
    public sealed class Board
    {
        public readonly Influence.Sources Influence;
        public readonly SortedDictionary<int, List<int>> Controllers;
        public Board(World w, int playerId)
        {
            Influence = new Influence.Sources(w, playerId);
            Controllers = w.IslandControllers();
        }
        private Board(Influence.Sources influence, SortedDictionary<int, List<int>> controllers) { Influence = influence; Controllers = controllers; }
        /// <summary>
        /// The new board gets its own source list but shares the same Controllers dictionary.
        /// </summary>
        public Board With(V2 center, double range, InfluenceType type) => new(Influence.With(center, range, type), Controllers);
    }
}
