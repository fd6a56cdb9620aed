/*
 * Plays hot-seat matches on a hand-built flat map by queuing commands on a Simulation and
 * collecting the events it emits. The first test builds an economy, has a placement refused for
 * lack of influence, then places units near the enemy core until the match ends. Smaller tests
 * check omni weapon reach and the influence range edge. Events are drained after every step, so
 * each helper sees only the events of the ticks it ran.
 */
using Seldera.Sim;

namespace Seldera.Tests.Sim;

public class HotSeatMatchTests
{
    /// <summary>Two players on one island, the cores close enough for a short match.</summary>
    static Simulation NewMatch()
    {
        var setup = new MatchSetup { Seed = 7 };
        setup.Players.Add(new PlayerSetup { Name = "Left", Team = 0, ColorIndex = 0 });
        setup.Players.Add(new PlayerSetup { Name = "Right", Team = 1, ColorIndex = 1 });
        var layout = MapGenerator.FromRows(Enumerable.Repeat(new string('#', 60), 20).ToList(), [(2, 5), (49, 5)], [(4, 16), (54, 16)]);
        return new Simulation(TestData.Game(), setup, layout);
    }

    static List<SimEvent> Run(Simulation sim, double seconds)
    {
        var events = new List<SimEvent>();
        // The tick count is seconds × ticks per second.
        for (int i = 0; i < seconds * sim.Data.Balance.Sim.TicksPerSecond; i++)
        {
            sim.Step();
            events.AddRange(sim.World.DrainEvents());
        }
        return events;
    }

    /// <summary>
    /// Exactly one command result is expected from the single step. Single throws if there is none
    /// or more than one.
    /// </summary>
    static CommandResultEvent Give(Simulation sim, Command c)
    {
        sim.Enqueue(c);
        sim.Step();
        return sim.World.DrainEvents().OfType<CommandResultEvent>().Single();
    }

    [Fact]
    public void PlayerCommandsBuildAnEconomyAndDestroyTheEnemyCore()
    {
        var sim = NewMatch();
        var w = sim.World;
        var me = w.Players[0];
        Assert.True(Give(sim, new ChooseElementCommand(0, Element.Fire)).Ok);
        Assert.True(Give(sim, new SetCommonSlotCommand(0, 0, "picket_turret")).Ok);
        Assert.True(Give(sim, new SetElementSlotCommand(0, Element.Fire, 0, "pyrelance")).Ok);
        // The leftmost crystal lies nearest player 0's core.
        var crystal = w.Nodes.OrderBy(n => n.X).First();
        Assert.True(Give(sim, new PlaceCommand(0, "nodejack", crystal.X, crystal.Y, Facing.North)).Ok);

        // Far from the core, outside any influence: refused with its reason.
        var refused = Give(sim, new PlaceCommand(0, "fire_relay", 30, 10, Facing.North));
        Assert.False(refused.Ok);
        Assert.Contains("insufficient influence", refused.Message);
        Assert.True(Give(sim, new PlaceCommand(0, "fire_relay", 13, 6, Facing.North)).Ok);

        // Over four pulses, at least three income events must arrive. The last must exceed the
        // core's yield alone, which shows the nodejack adds to income.
        var pulse = Run(sim, sim.Data.Balance.Economy.PulseSeconds * 4).OfType<IncomeEvent>().Where(e => e.PlayerId == 0).ToList();
        Assert.True(pulse.Count >= 3);
        Assert.True(pulse[^1].Amount > sim.Data.Balance.Economy.NodejackYieldPerPulse * sim.Data.Balance.Economy.CoreYieldInNodejacks);

        // Relays and armed units in turn, each at the legal spot nearest the enemy core, until it falls.
        var enemy = w.GetStructure(w.Players[1].CoreId)!.Center;
        var events = new List<SimEvent>();
        // The loop runs up to 200 rounds of 10 s each and stops as soon as a game over event
        // appears.
        for (int round = 0; round < 200 && !events.OfType<GameOverEvent>().Any(); round++)
        {
            // Even rounds try the fire relay, and odd rounds try armed units. Only units that are
            // available and affordable are considered.
            var wanted = w.Data.UnitList.Where(u => (round % 2 == 0 ? u.Id == "fire_relay" : u.Weapon != null)
                && Placement.IsAvailable(w, me, u) && w.Data.CostOf(u) <= me.Flux);
            foreach (var def in wanted)
            {
                // Every tile is scanned, legal spots are ordered by Manhattan distance to the
                // enemy core, and (-1, -1) marks that none was found.
                var spot = Enumerable.Range(0, w.Map.Width * w.Map.Height).Select(i => (X: i % w.Map.Width, Y: i / w.Map.Width))
                    .Where(t => Placement.Validate(w, 0, def, t.X, t.Y).Ok)
                    .OrderBy(t => Math.Abs(t.X - enemy.X) + Math.Abs(t.Y - enemy.Y)).FirstOrDefault((X: -1, Y: -1));
                // The break limits each round to one placement.
                if (spot.X >= 0) { sim.Enqueue(new PlaceCommand(0, def.Id, spot.X, spot.Y, Facing.East)); break; }
            }
            events.AddRange(Run(sim, 10));
        }
        Assert.Equal(0, Assert.Single(events.OfType<GameOverEvent>()).WinningTeam);
        Assert.True(w.Players[1].Eliminated);
        Assert.True(w.Time < 30 * 60);
    }

    [Fact]
    public void AnOmniWeaponReachesAGroundTargetOnAnySide()
    {
        var omni = new WeaponDef { Geometry = Geometry.Omni };
        // The target sits behind a north-facing weapon but within range 5, so it is still hit. The
        // next target starts at x 6, past that range, and gives null.
        Assert.Equal(3, WeaponGeometry.Test(new V2(0, 0), Facing.North, omni, 5, 0, new RectD(-4, 0, -3, 1), out _));
        Assert.Null(WeaponGeometry.Test(new V2(0, 0), Facing.North, omni, 5, 0, new RectD(6, 0, 7, 1), out _));
    }

    [Fact]
    public void InfluenceSourcesCoverAPointUpToTheRangeEdge()
    {
        var w = NewMatch().World;
        var core = w.GetStructure(w.Players[0].CoreId)!;
        double range = w.Data.Tiles(core.Def.InfluenceRange);
        var sources = new Influence.Sources(w, 0);
        List<InfluenceType> any = [InfluenceType.Any];
        var edge = core.Center + new V2(range, 0);
        // The exact range edge counts as covered, but 0.01 beyond it does not.
        var beyond = core.Center + new V2(range + 0.01, 0);
        Assert.True(sources.Satisfied(any, edge));
        // The precomputed Sources must agree with the one-off Influence.Check.
        Assert.Equal(Influence.Check(w, 0, any, edge).Satisfied, sources.Satisfied(any, edge));
        Assert.False(sources.Satisfied(any, beyond));
        Assert.False(new Influence.Sources(w, 1).Satisfied(any, edge));
        // With adds an extra fire source that covers the point lying beyond the range.
        Assert.True(sources.With(beyond, 1, InfluenceType.Fire).Satisfied([InfluenceType.Fire], beyond));
    }
}
