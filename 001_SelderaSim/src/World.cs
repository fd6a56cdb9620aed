using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim;

/// <summary>Authoritative match state.</summary>
public sealed class World
{
	public GameData Data { get; }
	/// <summary>Server-only scenario context when this world is a simulated future snapshot.</summary>
	public Scenarios.ScenarioPolicy ScenarioPolicy { get; internal set; }
	public MapGrid Map { get; }
	public MapLayout Layout { get; }

	public List<Player> Players { get; } = new();
	public List<Structure> Structures { get; } = new();
	public List<Flyer> Flyers { get; } = new();
	public List<Projectile> Projectiles { get; } = new();
	public List<ResourceNode> Nodes { get; } = new();
	public List<Rubble> Rubble { get; } = new();

	private readonly Dictionary<int, Structure> _structById = new();
	private readonly Dictionary<int, Flyer> _flyerById = new();
	private readonly Dictionary<int, ResourceNode> _nodeById = new();

	public int[] Occupancy { get; }
	public int[] NodeAt { get; }

	public long Tick { get; set; }
	public double Time { get; set; }
	public double Countdown { get; set; }
	public bool Started => Countdown <= 0;
	public double Dt { get; }
	public double PulseTimer { get; set; }
	public double NodeSpawnAccumulator { get; set; }
	public bool GameOver { get; set; }
	public int WinningTeam { get; set; } = -1;       // valid when GameOver

	public List<SimEvent> Events { get; } = new();
	public Rng Rng { get; }
	/// <summary>
	/// Ids start at 1, so 0 can mean "none" in Occupancy, NodeAt, NodeId and NodejackId.
	/// </summary>
	private int _nextId = 1;

	public int NewId() => _nextId++;

	private World(GameData data, MapLayout layout, ulong seed)
	{
		Data = data;
		Layout = layout;
		Map = layout.Grid;
		// Tiles are stored flat, so a 64×64 map needs 4096 entries.
		Occupancy = new int[Map.Width * Map.Height];
		NodeAt = new int[Map.Width * Map.Height];
		// At 20 ticks per second, Dt is 0.05 s.
		Dt = 1.0 / data.Balance.Sim.TicksPerSecond;
		Rng = new Rng(seed ^ 0xA5A5_5A5A_1234_5678UL);
		PulseTimer = data.Balance.Economy.PulseSeconds;
	}

	private World(World o)
	{
		ScenarioPolicy = o.ScenarioPolicy;
		Data = o.Data; Layout = o.Layout; Map = o.Map; Dt = o.Dt;
		Rng = o.Rng.Clone();
		Occupancy = (int[])o.Occupancy.Clone();
		NodeAt = (int[])o.NodeAt.Clone();
		Tick = o.Tick; Time = o.Time; Countdown = o.Countdown;
		PulseTimer = o.PulseTimer; NodeSpawnAccumulator = o.NodeSpawnAccumulator;
		GameOver = o.GameOver; WinningTeam = o.WinningTeam; _nextId = o._nextId;
		// The clone carries the pending events too. Draining one world leaves the other's queue
		// intact.
		Events.AddRange(o.Events);
		foreach (var p in o.Players) Players.Add(p.Clone());
		// Live records are indexed before the retired ones below, so an id present in both
		// resolves to the fresh copy of the live record.
		foreach (var s in o.Structures) { var c = s.Clone(); Structures.Add(c); _structById[c.Id] = c; }
		foreach (var f in o.Flyers) { var c = f.Clone(); Flyers.Add(c); _flyerById[c.Id] = c; }
		foreach (var n in o.Nodes) { var c = n.Clone(); Nodes.Add(c); _nodeById[c.Id] = c; }
		foreach (var pr in o.Projectiles) Projectiles.Add(pr.Clone());
		foreach (var rb in o.Rubble) Rubble.Add(rb.Clone());
		// capacity-retired records stay reachable by id (projectiles/flyers may outlive their source)
		foreach (var (id, s) in o._structById) if (!_structById.ContainsKey(id)) _structById[id] = s.Clone();
		foreach (var (id, f) in o._flyerById) if (!_flyerById.ContainsKey(id)) _flyerById[id] = f.Clone();
		foreach (var (id, n) in o._nodeById) if (!_nodeById.ContainsKey(id)) _nodeById[id] = n.Clone();
	}

	/// <summary>Deep copy for the AI search. The RNG is duplicated too, so branches are not
	/// entangled.</summary>
	public World Clone() => new(this);

	public static World Create(GameData data, MatchSetup setup, MapLayout layout = null)
	{
		int n = setup.Players.Count;
		layout ??= MapGenerator.Generate(data.Balance.Map, n, setup.Seed);
		if (n > layout.CoreSpots.Count) throw new ArgumentException($"Map supports {layout.CoreSpots.Count} players, got {n}");

		// A negative countdown is clamped to 0, so the match counts as Started at once.
		var w = new World(data, layout, setup.Seed) { Countdown = Math.Max(0, setup.CountdownSeconds) };
		for (int i = 0; i < n; i++)
		{
			var ps = setup.Players[i];
			var pl = new Player
			{
				Id = i, Team = ps.Team, Name = ps.Name, ColorIndex = ps.ColorIndex,
				Flux = data.Balance.Economy.StartingFlux,
			};
			w.Players.Add(pl);
			// A negative Slot falls back to the player's index. The count check above does not
			// cover an explicit Slot beyond the spots.
			var (cx, cy) = layout.CoreSpots[ps.Slot >= 0 ? ps.Slot : i];
			var core = w.AddStructure(data.CoreDef, pl, cx, cy, Facing.North, buildTime: 0);
			core.State = StructureState.Active;
			pl.CoreId = core.Id;
		}
		// Slots are filled only after every player and core exists.
		if (data.Balance.Tech.AutoFillSlots)
			foreach (var pl in w.Players) TechRules.FillEmptySlots(w, pl);

		// Nodes are added after the cores, so the cores always take the first ids and the nodes
		// follow in layout order.
		var amounts = StartingNodeAmounts(data, layout, setup.Seed);
		for (int i = 0; i < layout.Nodes.Count; i++) w.AddNode(layout.Nodes[i].X, layout.Nodes[i].Y, amounts[i]);
		return w;
	}

	/// <summary>Starting amount per node. <c>economy.startingNodeAmounts</c> is draw order, the shuffle bag:
	/// one shuffled slot bag, dealt to every player through their expansion-group labels. Amounts without group labels (scripted or
	/// legacy layouts) keep the uniform <c>nodeAmount</c>, and so does an empty draw order.</summary>
	public static List<double> StartingNodeAmounts(GameData data, MapLayout layout, ulong seed)
	{
		var eco = data.Balance.Economy;
		var ordered = eco.StartingNodeAmounts;
		var amounts = layout.Nodes.Select(_ => eco.NodeAmount).ToList();
		// An empty draw order, or group labels that do not pair one-to-one with nodes, leaves
		// every node at the uniform amount.
		if (ordered.Count == 0 || layout.NodeGroups.Count != layout.Nodes.Count) return amounts;

		if (ordered.Count != data.Balance.Map.NodesPerPlayer)
			throw new System.IO.InvalidDataException(
				$"economy.startingNodeAmounts has {ordered.Count} amounts but map.nodesPerPlayer is {data.Balance.Map.NodesPerPlayer}");

		// The one reserved draw site in an otherwise-scripted world: a single slot permutation from its
		// own context, so equal seeds deal every player the same spread.
		var rng = new Rng(Rng.Hash(seed, 0x4E4F_4445UL, 0x01, 0));
		var slots = Enumerable.Range(0, ordered.Count).ToArray();
		// Fisher–Yates shuffle from the back, giving one permutation of slot indices shared by all
		// players.
		for (int i = slots.Length - 1; i > 0; i--)
		{
			int j = rng.Range(0, i + 1);
			(slots[i], slots[j]) = (slots[j], slots[i]);
		}

		for (int i = 0; i < amounts.Count; i++)
			if (layout.NodeGroups[i] < slots.Length) amounts[i] = ordered[slots[layout.NodeGroups[i]]];
		return amounts;
	}

	/// <summary>Bare world for rehydrating a snapshot onto a clone.</summary>
	public static World CreateMirror(GameData data, MatchSetup setup, MapLayout layout)
	{
		// No cores, no starting flux and no countdown are set here, so the snapshot must supply
		// that state.
		var w = new World(data, layout, setup.Seed);
		for (int i = 0; i < setup.Players.Count; i++)
		{
			var ps = setup.Players[i];
			w.Players.Add(new Player { Id = i, Team = ps.Team, Name = ps.Name, ColorIndex = ps.ColorIndex });
		}
		return w;
	}

	/// <summary>Restore a structure with its id intact; no id is consumed.</summary>
	internal Structure MirrorStructure(int id, UnitDef def, int owner, int team, int x, int y, Facing facing)
	{
		// _nextId is left unchanged here.
		var s = new Structure { Id = id, Owner = owner, Team = team, Def = def, X = x, Y = y, Facing = facing };
		Structures.Add(s);
		_structById[id] = s;
		for (int dy = 0; dy < def.Footprint; dy++)
			for (int dx = 0; dx < def.Footprint; dx++)
				if (Map.InBounds(x + dx, y + dy)) Occupancy[Map.Index(x + dx, y + dy)] = id;
		return s;
	}

	/// <summary>Restore a flyer with its id intact; no id is consumed.</summary>
	internal Flyer MirrorFlyer(int id, FlyerDef def, int owner, int team, int homeId)
	{
		var f = new Flyer { Id = id, Owner = owner, Team = team, Def = def, HomeId = homeId };
		Flyers.Add(f);
		_flyerById[id] = f;
		return f;
	}

	internal ResourceNode MirrorNode(int id, int x, int y, double initial)
	{
		var n = new ResourceNode { Id = id, X = x, Y = y, Initial = initial, Size = Data.NodeSize };
		Nodes.Add(n);
		_nodeById[id] = n;
		for (int dy = 0; dy < n.Size; dy++)
			for (int dx = 0; dx < n.Size; dx++)
				if (Map.InBounds(x + dx, y + dy)) NodeAt[Map.Index(x + dx, y + dy)] = id;
		return n;
	}

	// ---------------- lookups ----------------

	public Player PlayerById(int id) => Players[id];

	// Indexes shadow the lists as an O(1) cache of *this* World's objects. Clone() copies the elements
	// into fresh lists and a fresh dictionary, so a lookup can never return an object that belongs to another World.
	public Structure GetStructure(int id) => _structById.TryGetValue(id, out var s) && !s.Dead ? s : null;
	public Flyer GetFlyer(int id) => _flyerById.TryGetValue(id, out var f) && !f.Dead ? f : null;
	public ResourceNode GetNode(int id) => _nodeById.TryGetValue(id, out var n) && !n.Removed ? n : null;

	public Structure StructureAt(int x, int y)
		=> Map.InBounds(x, y) && Occupancy[Map.Index(x, y)] is var id and not 0 ? GetStructure(id) : null;

	public ResourceNode NodeAtTile(int x, int y)
		=> Map.InBounds(x, y) && NodeAt[Map.Index(x, y)] is var id and not 0 ? GetNode(id) : null;

	public bool AreAllies(int playerA, int playerB) => Players[playerA].Team == Players[playerB].Team;

	/// <summary>Distinct owners of completed Command Structures or channels on this contiguous landmass
	/// (islands, never named regions). Empty when the location is off-map. Deterministic order not guaranteed; callers sort.</summary>
	public HashSet<int> ControllersOf(int island)
	{
		var set = new HashSet<int>();
		if (island < 0) return set;
		foreach (var s in Structures)
		{
			if (!s.Completed || s.Dead) continue;
			// Only cores and beacons count as Control sources, and only once
			// completed and alive.
			if (s.Def.Category != UnitCategory.Core && s.Def.Role != InfraRole.Beacon) continue;
			var c = s.Center;
			// The island is taken from the tile under the truncated centre.
			if (Map.Island((int)c.X, (int)c.Y) == island) set.Add(s.Owner);
		}
		return set;
	}

	/// <summary>Operator sets for every island with at least one Control source, in island-id order (sorted sets).</summary>
	public SortedDictionary<int, List<int>> IslandControllers()
	{
		var acc = new SortedDictionary<int, List<int>>();
		foreach (var s in Structures)
		{
			if (!s.Completed || s.Dead) continue;
			if (s.Def.Category != UnitCategory.Core && s.Def.Role != InfraRole.Beacon) continue;
			var c = s.Center;
			int island = Map.Island((int)c.X, (int)c.Y);
			if (island < 0) continue;
			if (!acc.TryGetValue(island, out var list)) acc[island] = list = new List<int>();
			// The Contains check keeps owners distinct. The sort below then gives a stable order.
			if (!list.Contains(s.Owner)) list.Add(s.Owner);
		}
		foreach (var list in acc.Values) list.Sort();
		return acc;
	}

	// ---------------- mutation ----------------

	public Structure AddStructure(UnitDef def, Player owner, int x, int y, Facing facing, double buildTime)
	{
		var s = new Structure
		{
			Id = NewId(), Owner = owner.Id, Team = owner.Team, Def = def,
			X = x, Y = y, Facing = def.Rotatable ? facing : Facing.North,
			AimDir = def.Rotatable ? facing : Facing.North,
			State = buildTime > 0 ? StructureState.Constructing : StructureState.Active,
			BuildTotal = buildTime, MaxHp = Data.MaxHp(def),
		};
		s.Hp = s.MaxHp;
		// Cross-geometry weapons replace the facing-derived aim with an opening aim.
		if (def.Weapon is { Geometry: Geometry.Cross } cross) s.AimDir = Combat.OpeningAim(this, s, cross);
		Structures.Add(s);
		_structById[s.Id] = s;
		for (int dy = 0; dy < def.Footprint; dy++)
			for (int dx = 0; dx < def.Footprint; dx++)
				if (Map.InBounds(x + dx, y + dy)) Occupancy[Map.Index(x + dx, y + dy)] = s.Id;
		if (def.Role == InfraRole.Nodejack)
		{
			// A Nodejack links only to the node under its origin tile.
			var nd = NodeAtTile(x, y);
			if (nd != null) { nd.NodejackId = s.Id; s.NodeId = nd.Id; }
		}
		return s;
	}

	public void RemoveStructure(Structure s)
	{
		// Repeat calls do nothing, so the node unlink happens only once.
		if (s.Dead) return;
		s.Dead = true;
		for (int dy = 0; dy < s.Size; dy++)
			for (int dx = 0; dx < s.Size; dx++)
			{
				int tx = s.X + dx, ty = s.Y + dy;
				// Only tiles still holding this id are cleared, so a later occupant's mark
				// survives.
				if (Map.InBounds(tx, ty) && Occupancy[Map.Index(tx, ty)] == s.Id) Occupancy[Map.Index(tx, ty)] = 0;
			}
		// a Nodejack's node becomes plain again (its bonus goes with it)
		if (s.NodeId != 0)
		{
			var nd = GetNode(s.NodeId);
			// The node is unlinked only if it still points at this Nodejack.
			if (nd != null && nd.NodejackId == s.Id) nd.NodejackId = 0;
		}
	}

	public Flyer AddFlyer(FlyerDef def, Structure home, int targetId)
	{
		var f = new Flyer
		{
			Id = NewId(), Owner = home.Owner, Team = home.Team, Def = def, HomeId = home.Id,
			Pos = home.Center, PrevPos = home.Center, Heading = FacingExt.Dir(home.Facing), MaxHp = Data.MaxHp(def),
			TargetId = targetId, ShotsLeft = def.Shots, LifeLeft = def.LifetimeSeconds,
			DamageScale = home.FlyerDamageScale,
		};
		f.Hp = f.MaxHp;
		Flyers.Add(f);
		_flyerById[f.Id] = f;
		return f;
	}

	public ResourceNode AddNode(int x, int y, double amount)
	{
		var n = new ResourceNode { Id = NewId(), X = x, Y = y, Amount = amount, Initial = amount, Size = Data.NodeSize };
		Nodes.Add(n);
		_nodeById[n.Id] = n;
		for (int dy = 0; dy < n.Size; dy++)
			for (int dx = 0; dx < n.Size; dx++)
				if (Map.InBounds(x + dx, y + dy)) NodeAt[Map.Index(x + dx, y + dy)] = n.Id;
		return n;
	}

	public void RemoveNode(ResourceNode n)
	{
		if (n.Removed) return;
		n.Removed = true;
		for (int dy = 0; dy < n.Size; dy++)
			for (int dx = 0; dx < n.Size; dx++)
				if (Map.InBounds(n.X + dx, n.Y + dy) && NodeAt[Map.Index(n.X + dx, n.Y + dy)] == n.Id)
					NodeAt[Map.Index(n.X + dx, n.Y + dy)] = 0;
		// The event is raised only on the first removal.
		Events.Add(new NodeRemovedEvent(n.Id));
	}

	public bool RubbleOverlaps(RectD r) => Rubble.Any(rb => rb.Rect.Overlaps(r));

	// ---------------- housekeeping ----------------

	public void Purge()
	{
		if (Structures.RemoveAll(s => s.Dead) > 0)
			foreach (var id in _structById.Where(kv => kv.Value.Dead).Select(kv => kv.Key).ToList()) _structById.Remove(id);
		if (Flyers.RemoveAll(f => f.Dead) > 0)
			foreach (var id in _flyerById.Where(kv => kv.Value.Dead).Select(kv => kv.Key).ToList()) _flyerById.Remove(id);
		// Projectiles have no id index to prune.
		Projectiles.RemoveAll(p => p.Dead);
		if (Nodes.RemoveAll(n => n.Removed) > 0)
			foreach (var id in _nodeById.Where(kv => kv.Value.Removed).Select(kv => kv.Key).ToList()) _nodeById.Remove(id);
	}

	public IEnumerable<SimEvent> DrainEvents()
	{
		// The events are copied before clearing, so the returned sequence keeps them.
		var ev = Events.ToList();
		Events.Clear();
		return ev;
	}
}
