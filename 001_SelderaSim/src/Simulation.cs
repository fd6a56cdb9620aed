using System;
using System.Collections.Generic;
using System.Linq;
using Seldera.Sim.Scenarios;

namespace Seldera.Sim
{
	/// <summary>
	/// Drives a match: command queue plus the tick loop. No clock inside.
	/// </summary>
	public sealed class Simulation
	{
		public World World { get; }
		readonly List<Command> _queue = [];
		readonly int _initialTeams;

		public event Action<Command, bool, string>? CommandApplied;

		public GameData Data => World.Data;
		/// <summary>The connected mission script, or null for ordinary matches.</summary>
		public ScenarioRuntime? Scenario { get; private set; }

		internal void SetScenario(ScenarioRuntime scenario) => Scenario = scenario;

		public Simulation(GameData data, MatchSetup setup, MapLayout? layout = null)
		{
			World = World.Create(data, setup, layout);
			// The team count is fixed at the start. Victory checks compare against it, so a
			// one-team match never ends by elimination.
			_initialTeams = World.Players.Select(p => p.Team).Distinct().Count();
		}

		/// <summary>Deep copy with the same command queue, for look-ahead play.</summary>
		public Simulation Clone()
		{
			// The pending queue is copied, so the clone replays the same orders. The scenario is
			// re-bound to the clone.
			var s = new Simulation(World.Clone(), _initialTeams, _queue);
			s.Scenario = Scenario?.Clone(s);
			return s;
		}

		/// <summary>Wrap an already-simulated World. The world is cloned.</summary>
		public static Simulation FromWorld(World world)
			=> new(world.Clone(), world.Players.Select(p => p.Team).Distinct().Count(), []);
		Simulation(World world, int initialTeams, IEnumerable<Command> queue)
		{
			World = world;
			_initialTeams = initialTeams;
			_queue.AddRange(queue);
		}

		public void Enqueue(Command cmd) => _queue.Add(cmd);

		/// <summary>Advance exactly one tick:
		/// commands → construction →
		/// structures + flyers → projectiles → economy → nodes → rubble → victory.</summary>
		public void Step()
		{
			var w = World;
			// Once a scenario has finished, orders are dropped and Tick and Time stay frozen.
			if (Scenario?.Finished == true)
			{
				_queue.Clear();
				return;
			}
			var eventsBefore = w.Events.Count;
			// Before the start, Tick advances but Time does not, so element timing counts from the
			// real start. Only orders with a valid player id get a refusal event.
			if (!w.Started)
			{
				// Any orders that arrive before the countdown ends are politely declined.
				foreach (var cmd in _queue)
					if (cmd.PlayerId >= 0 && cmd.PlayerId < w.Players.Count)
					{
						w.Events.Add(new CommandResultEvent(cmd.PlayerId, false, "The match hasn't started yet."));
						CommandApplied?.Invoke(cmd, false, "The match hasn't started yet.");
					}
				_queue.Clear();
				w.Countdown = TickTimer.Down(w.Countdown, w.Dt);
				++w.Tick;
				return;
			}
			ApplyCommands();
			UpdateConstruction(w);
			Combat.UpdateStructures(w);
			Combat.UpdateFlyers(w);
			Combat.UpdateProjectiles(w);
			UpdateEconomy(w);
			UpdateNodeSpawns(w);
			UpdateRubble(w);
			CheckVictory();
			// Skipping the earlier events hands the scenario just this tick's events, before Purge
			// runs.
			Scenario?.AfterTick(w.Events.Skip(eventsBefore).ToArray());
			w.Purge();
			++w.Tick;
			// Sampling before Time moves makes the event fire once, on the tick that crosses. With
			// Dt 0.05 and an opening at 300, that is the step from 299.95 to 300.
			bool wasOpen = TechRules.SecondElementOpen(w);
			w.Time += w.Dt;
			if (!wasOpen && TechRules.SecondElementOpen(w))
				w.Events.Add(new SecondElementOpenedEvent());
		}

		// ── commands ────────────────────────────────────────────────────────────

		void ApplyCommands()
		{
			// Equal PlayerIds keep their original (arrival) order.
			var sorted = _queue.Select((c, i) => (c, i))
				.OrderBy(t => t.c.PlayerId)
				.ThenBy(t => t.i)
				.Select(t => t.c)
				.ToList();
			_queue.Clear();

			foreach (var cmd in sorted)
			{
				// Orders with an out-of-range player id are dropped without an event.
				if (cmd.PlayerId < 0 || cmd.PlayerId >= World.Players.Count) continue;
				// Track how much flux each command spent.
				var p = World.PlayerById(cmd.PlayerId);
				var before = p.Flux;
				var (ok, msg) = cmd switch
				{
					PlaceCommand pc => ApplyPlace(pc),
					_ => TechRules.Apply(World, cmd),
				};
				// Clamped at zero, so a command that raised Flux never lowers FluxSpent.
				p.Stats.FluxSpent += Math.Max(0.0, before - p.Flux);
				World.Events.Add(new CommandResultEvent(cmd.PlayerId, ok, msg));
				CommandApplied?.Invoke(cmd, ok, msg);
			}
		}

		(bool ok, string message) ApplyPlace(PlaceCommand c)
		{
			if (!Enum.IsDefined(c.Facing)) return (false, "Unknown facing.");
			var w = World;
			if (!w.Data.Units.TryGetValue(c.UnitId, out var def))
				return (false, $"Unknown unit '{c.UnitId}'.");
			var r = Placement.Validate(w, c.PlayerId, def, c.X, c.Y);
			if (!r.Ok) return (false, r.PrimaryMessage);
			var p = w.PlayerById(c.PlayerId);
			p.Flux -= r.Cost;
			var s = w.AddStructure(def, p, c.X, c.Y, c.Facing, r.BuildTime);
			if (def.Category == UnitCategory.Infrastructure) p.Stats.InfraPlaced++;
			else p.Stats.CombatPlaced++;
			w.Events.Add(new StructurePlacedEvent(s.Id));
			return (true, $"Building {def.Name}");
		}

		/// <summary>Advance every under-construction structure toward completion.</summary>
		static void UpdateConstruction(World w)
		{
			var dt = w.Dt;
			foreach (var s in w.Structures)
			{
				if (s.Dead) continue;
				switch (s.State)
				{
					case StructureState.Constructing:
						s.BuildElapsed += dt;
						if (s.BuildElapsed >= s.BuildTotal - TickTimer.Epsilon)
						{
							// Armed structures may need to spin up before they become active.
							var spin = s.Def.Weapon != null ? w.Data.SpinUp(s.Def) : 0;
							// A spin-up of 0 makes the structure Active on the completion tick.
							s.State = spin > 0 ? StructureState.SpinUp : StructureState.Active;
							s.SpinUpLeft = spin;
							w.Events.Add(new StructureCompletedEvent(s.Id));
						}
						break;
					case StructureState.SpinUp:
						s.SpinUpLeft = TickTimer.Down(s.SpinUpLeft, dt);
						if (s.SpinUpLeft <= 0) s.State = StructureState.Active;
						break;
				}
				if (s.Completed && s.Def.RegenPerSecond > 0 && s.Hp < s.MaxHp)
					s.Hp = Math.Min(s.MaxHp, s.Hp + w.Data.DamagePerSecond(s.Def.RegenPerSecond) * dt);
			}
		}

		// ── economy ─────────────────────────────────────────────────────────────

		void UpdateEconomy(World w)
		{
			var econ = w.Data.Balance.Economy;
			w.PulseTimer -= w.Dt;
			if (w.PulseTimer > TickTimer.Epsilon) return;
			// Adding instead of resetting carries the overshoot forward. With a 5 s pulse, Dt 0.3
			// and a timer at 0.2, the timer ends at 4.9. At most one pulse fires per tick.
			w.PulseTimer += econ.PulseSeconds;

			foreach (var p in w.Players)
			{
				if (p.Eliminated) { p.LastPulseIncome = 0; continue; }
				double raw = 0, mined = 0;
				var seat = w.ScenarioPolicy?.SeatOf(p.Id);
				// The Core always contributes; count it as a number of Nodejacks.
				if (w.GetStructure(p.CoreId) != null)
					raw += econ.CoreYieldInNodejacks * econ.NodejackYieldPerPulse * (seat?.CoreIncome ?? 1);
				// Snapshot: a depleted node destroys its Nodejack mid-loop, which would
				// otherwise mutate w.Structures while we're enumerating it.
				foreach (var s in w.Structures.ToList())
				{
					if (s.Dead || s.Owner != p.Id || s.Def.Role != InfraRole.Nodejack || !s.Completed) continue;
					var node = w.GetNode(s.NodeId);
					if (node == null) continue;
					// The final pulse yields only what is left in the node.
					var take = Math.Min(econ.NodejackYieldPerPulse, node.Amount);
					node.Amount -= take;
					raw += take;
					mined += take;
					if (take > 0) Scenario?.RecordHarvest(p.Id, node.X, node.Y);
					if (node.Amount <= 1e-9)
					{
						w.RemoveNode(node);
						Combat.DestroyStructure(w, s, scavenge: false);
					}
				}
				var income = raw * (seat?.Income ?? 1);
				p.Flux += income;
				p.Stats.FluxGained += income;
				// Only what was dug from nodes counts as mined, not the Core's share.
				p.Stats.FluxMined += mined * (seat?.Income ?? 1);
				p.LastPulseIncome = income;
				w.Events.Add(new IncomeEvent(p.Id, income));
			}
		}

		// ── node spawns ─────────────────────────────────────────────────────────

		static void UpdateNodeSpawns(World w)
		{
			if (w.ScenarioPolicy?.RandomCrystals == false) return;
			var ns = w.Data.Balance.Economy.NodeSpawn;
			// A bell curve over time: with base 1, peak 4, peak minute 10 and spread 5, minute 10
			// gives 5 per minute and minute 15 gives about 3.43. The 0.01 floor stops a zero
			// spread from dividing by zero.
			double t = (w.Time / 60.0 - ns.PeakMinute) / Math.Max(0.01, ns.SpreadMinutes);
			var rate = (ns.BaseRatePerMinute + ns.PeakRatePerMinute * Math.Exp(-0.5 * t * t))
					   * (w.ScenarioPolicy?.CrystalRate ?? 1);
			w.NodeSpawnAccumulator += (rate / 60.0) * w.Dt;
			// A spawn skipped at the cap still uses up its unit, so it is not owed later.
			while (w.NodeSpawnAccumulator >= 1.0)
			{
				w.NodeSpawnAccumulator -= 1.0;
				int live = w.Nodes.Count(n => !n.Removed);
				// There must be room for a whole group of Symmetry nodes.
				if (live + w.Layout.Symmetry > ns.MaxNodes) continue;
				SpawnNodeGroup(w);
			}
		}

		/// <summary>Spawn one node per symmetry point. Returns the spawned nodes.</summary>
		public static List<ResourceNode> SpawnNodeGroup(World w)
		{
			var map = w.Map;
			// After 80 failed tries nothing spawns this time.
			for (int attempt = 0; attempt < 80; attempt++)
			{
				int x = w.Rng.Range(0, map.Width - 1), y = w.Rng.Range(0, map.Height - 1);
				if (!NodeSpotFree(w, x, y)) continue;
				var group = GroupSpots(w, x, y);
				if (group != null) return SpawnAll(w, group);
			}
			return [];
		}

		/// <summary>Spawn a node group near a specific spot.</summary>
		public static List<ResourceNode> SpawnNodeGroupAt(World w, int x, int y)
		{
			var group = GroupSpots(w, x, y);
			return group == null ? [] : SpawnAll(w, group);
		}

		static List<(int x, int y)>? GroupSpots(World w, int x, int y)
		{
			var group = new List<(int x, int y)> { (x, y) };
			int radius = w.Data.Balance.Economy.NodeSpawn.MirrorSearchRadius;
			for (int j = 1; j < w.Layout.Symmetry; j++)
			{
				var (mx, my) = w.Layout.MirrorTile(x, y, w.Data.NodeSize, j);
				var spot = ClosestFreeNodeSpot(w, mx, my, radius, group);
				// If any mirror has no spot, the whole group is dropped, so groups always stay
				// symmetric.
				if (spot == null) return null;
				group.Add(spot.Value);
			}
			return group;
		}

		static List<ResourceNode> SpawnAll(World w, List<(int x, int y)> spots)
			=> spots.Select(s => SpawnNode(w, s.x, s.y)).ToList();

		static ResourceNode SpawnNode(World w, int x, int y)
		{
			var n = w.AddNode(x, y, w.Data.Balance.Economy.NodeAmount);
			w.Events.Add(new NodeSpawnedEvent(n.Id));
			return n;
		}

		/// <summary>Free node spot nearest to (x,y), within radius, not too close to taken spots.</summary>
		static (int x, int y)? ClosestFreeNodeSpot(World w, int x, int y, int radius,
												  List<(int x, int y)> taken)
		{
			int size = w.Data.NodeSize;
			(int x, int y)? best = null;
			int bestD = int.MaxValue;
			for (int dy = -radius; dy <= radius; dy++)
				for (int dx = -radius; dx <= radius; dx++)
				{
					int d = dx * dx + dy * dy;
					// On a tie in distance the first spot scanned is kept.
					if (d > radius * radius || d >= bestD || !NodeSpotFree(w, x + dx, y + dy)) continue;
					int sx = x + dx, sy = y + dy;
					// Spots in one group must be more than one node size apart on both axes.
					if (taken.Any(t => Math.Abs(t.x - sx) <= size && Math.Abs(t.y - sy) <= size)) continue;
					best = (x + dx, y + dy); bestD = d;
				}
			return best;
		}

		/// <summary>All cells land, no structure, not within 1 tile of a node, no rubble.</summary>
		public static bool NodeSpotFree(World w, int x, int y)
		{
			var map = w.Map;
			int size = w.Data.NodeSize;
			// Ring around the footprint, inclusive.
			for (int dy = -1; dy <= size; dy++)
				for (int dx = -1; dx <= size; dx++)
				{
					int cx = x + dx, cy = y + dy;
					bool isBody = dx >= 0 && dx < size && dy >= 0 && dy < size;
					if (isBody)
					{
						if (!map.IsLand(cx, cy)) return false;
					}
					// Ring cells off the map are ignored, so a node may touch the edge.
					if (!map.InBounds(cx, cy)) continue;
					if (w.Occupancy[map.Index(cx, cy)] != 0 || w.NodeAt[map.Index(cx, cy)] != 0) return false;
				}
			// The rubble test covers the footprint plus a one-tile ring, matching the cell loop.
			return !w.RubbleOverlaps(new RectD(x - 1, y - 1, x + size + 1, y + size + 1));
		}

		// ── rubble + victory ────────────────────────────────────────────────────

		static void UpdateRubble(World w)
		{
			foreach (var r in w.Rubble) r.TimeLeft = TickTimer.Down(r.TimeLeft, w.Dt);
			w.Rubble.RemoveAll(r => r.TimeLeft <= 0);
		}

		void CheckVictory()
		{
			var w = World;
			// A scenario decides the mission's outcome itself — eliminating the
			// other faction is not always the end.
			if (Scenario != null) return;
			if (w.GameOver || _initialTeams < 2) return;
			var aliveTeams = w.Players.Where(p => !p.Eliminated).Select(p => p.Team).Distinct().ToList();
			if (aliveTeams.Count > 1) return;
			w.GameOver = true;
			// If no team is left, WinningTeam is set to -1.
			w.WinningTeam = aliveTeams.Count == 1 ? aliveTeams[0] : -1;
			w.Events.Add(new GameOverEvent(w.WinningTeam));
		}
	}
}
