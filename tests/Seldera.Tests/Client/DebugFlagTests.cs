/*
 * Starts matches with debug and automation flags through PlayTests.Match, which waits until the
 * session has a match a few ticks in. Each test then checks what its flag set up in the world, the
 * camera rig, the HUD or the printed log. Rig reaches the battlefield camera through the HUD node.
 * Some tests wait on a condition with Until, and others run a fixed number of frames before
 * checking.
 */
using Godot;
using Seldera.Client;
using Seldera.Sim;
using static Seldera.Tests.Client.PlayTests;

namespace Seldera.Tests.Client;

/// <summary>The debug and automation flags, each as a user passes it on the command line.</summary>
[Collection("Client")]
public class DebugFlagTests
{
    static CameraRig Rig(ClientRun run) => run.Find<Hud>("Hud").Battlefield.Rig;

    [Fact]
    public void DemoGivesEachPlayerALoadoutAndAFront()
    {
        // On some maps no crystal lies within reach of the spine; this one has one for each side.
        using var run = Match("--demo", "--seed=7");
        var w = run.Session.World;
        var (fire, water) = (w.Players[0], w.Players[1]);
        // Each player gets the three slots of its own element, and the first three common slots
        // are checked on the fire player.
        Assert.Equal(["pyrelance", "cinderfan", "ashdrop_rack"], fire.Tech.Get(Element.Fire)!.Slots);
        Assert.Equal(["surge_driver", "tidewatch_array", "tideglass_ward"], water.Tech.Get(Element.Water)!.Slots);
        Assert.Equal(["picket_turret", "crossrail", "skimmer_bay"], fire.Tech.CommonSlots.Take(3));
        Assert.All(w.Players, p => Assert.Equal(400, p.Flux));
        // Each player must own at least one structure in each of the two roles checked.
        Assert.All(w.Players, p => Assert.Contains(w.Structures, s => s.Owner == p.Id && s.Def.Role == InfraRole.Nodejack));
        Assert.All(w.Players, p => Assert.Contains(w.Structures, s => s.Owner == p.Id && s.Def.Role == InfraRole.Beacon));
        Assert.Contains(w.Structures, s => s.Def.Id == "pyrelance");
        Assert.Equal(62, Rig(run).Distance);
    }

    [Fact]
    public void GalleryLaysOutEveryUnitWhereFocusPointsTheCamera()
    {
        using var run = Match("--gallery", "--focus=30.5,20,50");
        var w = run.Session.World;
        Assert.Contains("map 96x56, 1 islands", run.Printed);
        // Every non-core unit must have at least one structure of its kind on the map.
        Assert.Empty(w.Data.UnitList.Where(u => u.Category != UnitCategory.Core && w.Structures.All(s => s.Def != u)));
        // The crystals on row 6 from column 22 onward hold falling fractions of their starting
        // amount, rounded to two places, from full down to 0.05.
        Assert.Equal([1.0, .9, .8, .7, .6, .5, .4, .3, .2, .1, .05], w.Nodes.Where(n => n.Y == 6 && n.X >= 22).OrderBy(n => n.X).Select(n => Math.Round(n.Amount / n.Initial, 2)));
        // The three values of the focus flag set the rig's focus x, its focus y and its distance.
        Assert.Equal(new Vector2(30.5f, 20), Rig(run).Focus);
        Assert.Equal(50, Rig(run).Distance);
    }

    [Fact]
    public void SplashSceneShotsAreSavedThenTheProgramQuits()
    {
        string shot = Path.Combine(ClientRun.UserDir, "splash.png");
        using var run = Match("--splash-scene", "--shot=" + shot, "--shot-after=0.5", "--shot-count=2", "--shot-every=0.1");
        Assert.Contains("map 72x56", run.Printed);
        Assert.Equal(5, run.Session.World.Structures.Count(s => s.Def.Category != UnitCategory.Core));
        // Frames returns false once the host has ended, so the program must quit within 120 frames
        // after its shots.
        Assert.False(run.Frames(120));
        // With two shots, the names get _00 and _01 suffixes before the extension.
        string[] files = [shot.Replace(".png", "_00.png"), shot.Replace(".png", "_01.png")];
        Assert.Contains("Saved screenshot " + files[1], run.Printed);
        // Bytes 1 to 3 of a PNG file read "PNG", after the first signature byte.
        Assert.All(files, f => Assert.True(File.ReadAllBytes(f).AsSpan(1, 3).SequenceEqual("PNG"u8)));
    }

    [Fact]
    public void SplashScenePyrelanceShotsLayATrailAlongTheirFlight()
    {
        using var run = Match("--splash-scene", "--seed=7");
        var layer = run.Find<EntityLayer>("Entities");
        var seen = layer.GetChildren().ToHashSet();
        // A trail puff is a new mesh beside a shot well past its muzzle.
        bool trailed = false;
        // seen.Add is true only for children not seen before, so each check looks only at new
        // nodes. trailed stays true once a new mesh lies within 1.2 units, in the ground plane, of
        // a pyrelance projectile that has travelled more than 3.
        run.Until(() => trailed = trailed || layer.GetChildren().Where(seen.Add).OfType<MeshInstance3D>().ToList().Any(m => run.Session.World.Projectiles
            .Any(p => p.Visual == "pyrelance" && p.Traveled > 3 && new Vector2(m.Position.X - (float)p.Pos.X, m.Position.Z - (float)p.Pos.Y).Length() < 1.2f)), 1800);
    }

    [Fact]
    public void AutomationFlagsActAsTheGivenPlayerAndAimAPlacementOffTheSelection()
    {
        using var run = Match("--seed=7", "--player=1", "--add-element=water", "--select=enemy:core", "--place=picket_turret", "--place-offset=-12,0");
        var w = run.Session.World;
        var pc = run.Find<PlayerController>("Controller");
        // The added element arrives over later frames, so the test waits up to 90 frames for it.
        run.Until(() => w.Players[1].Tech.HasElement(Element.Water), 90);
        Assert.Equal(1, run.Session.LocalPlayerId);
        var enemyCore = w.GetStructure(w.Players[0].CoreId);
        Assert.Equal(enemyCore.Id, pc.SelectedId);
        Assert.Equal("picket_turret", pc.PlacingUnitId);
        run.Frames(2);
        // The anchor is the enemy core's centre moved 12 to the left; the ghost tile must fall
        // within two tiles at or below the anchor on each axis.
        var anchor = enemyCore.Center + new V2(-12, 0);
        Assert.InRange(pc.GhostTile!.Value.X, anchor.X - 2, anchor.X);
        Assert.InRange(pc.GhostTile!.Value.Y, anchor.Y - 2, anchor.Y);
    }

    [Fact]
    public void PlacingANodejackAimsAtTheNearestFreeCrystalAndTellsWhatItHolds()
    {
        using var run = Match("--seed=7", "--place=nodejack");
        var w = run.Session.World;
        var pc = run.Find<PlayerController>("Controller");
        run.Until(() => pc.GhostTile != null, 90);
        run.Frames(2);
        var node = w.NodeAtTile(pc.GhostTile!.Value.X, pc.GhostTile.Value.Y);
        var core = w.GetStructure(w.Players[0].CoreId);
        // The chosen crystal must be as close to the core as the nearest crystal that has not been
        // removed.
        Assert.Equal(w.Nodes.Where(n => !n.Removed).Min(n => V2.Distance(n.Center, core.Center)), V2.Distance(node!.Center, core.Center));
        // The HUD text shows the remaining amount and the initial amount, both with no decimals.
        Assert.True(All<Label>(run.Find<Hud>("Hud")).Any(l => l.Text.Contains($"\nArcite Crystal: ◆{node.Amount:0} of {node.Initial:0} left")));
    }

    [Fact]
    public void NoticeFlagsShowTheSpawnAndElementNoticesAndTheStats()
    {
        using var run = Match("--spawn-notice", "--element-notice", "--stats");
        run.Frames(70);
        var hud = run.Find<Hud>("Hud");
        Assert.True(Shows(hud, "New Arcite Crystals"));
        Assert.True(Shows(hud, "Second element available"));
        Assert.True(All<StatsPanel>(hud).Single().Visible);
    }

    [Fact]
    public void SfxTestNamesEverySoundAsItPlaysIt()
    {
        using var run = Match("--sfx-test", "--sfx-log");
        run.Frames(70);
        // The second printed line must start with the first sound the test names.
        Assert.StartsWith("sfx-test: picket_fire", run.Printed.Split('\n')[1]);
        Assert.Contains("sfx picket_fire gain ", run.Printed);
    }

    [Fact]
    public void CoreHitDamagesEveryCoreAndRaisesTheAlert()
    {
        using var run = Match("--core-hit");
        var w = run.Session.World;
        // Waits until every core is below 4000; after two more frames, each core must stand at
        // exactly 3900.
        run.Until(() => w.Players.All(p => w.GetStructure(p.CoreId).Hp < 4000), 120);
        run.Frames(2);
        Assert.All(w.Players, p => Assert.Equal(3900, w.GetStructure(p.CoreId).Hp));
        Assert.True(Shows(run.Find<Hud>("Hud"), "Your Core is under attack!"));
    }

    [Fact]
    public void ShiftScrollMovesTheCameraTowardThePointerAndLogsIt()
    {
        using var run = Match("--shift-scroll=0.9,0.5");
        run.Frames(60);
        var start = Rig(run).Focus;
        run.Frames(40);
        // Compares the focus after the first 60 frames with the focus 40 frames later, when it
        // must have moved right by more than one unit.
        Assert.True(Rig(run).Focus.X > start.X + 1);
        Assert.Contains("shift-scroll t=", run.Printed);
    }

    [Fact]
    public void BotChoosesAirPlacesAPicketAndPauses()
    {
        using var run = Match("--bot", "--seed=3");
        var w = run.Session.World;
        // Waits up to 330 frames for the bot to print its pause.
        run.Until(() => run.Printed.Contains("bot: pause"), 330);
        Assert.Equal(Element.Air, w.Players[0].Tech.Elements.Single().Element);
        Assert.Contains("bot: placing picket at (", run.Printed);
        Assert.Contains(w.Structures, s => s.Owner == 0 && s.Def.Id == "picket_turret");
    }

    [Fact]
    public void F5ReloadsTheDataForANewMapAndShiftF5KeepsTheMap()
    {
        using var run = Match("--hotseat", "--seed=7");
        Tap(Key.F5, shift: true);
        run.Frames(2);
        Assert.True(Shows(run.Tree.Root, "Data reloaded · same map"));
        // Shift+F5 starts seed 7 again, so that start line appears twice; plain F5 then adds a
        // third match start, with any seed.
        Assert.Equal(2, run.Printed.Split("Match started: seed 7,").Length - 1);
        Tap(Key.F5);
        run.Frames(2);
        Assert.True(Shows(run.Tree.Root, "Data reloaded · new map"));
        Assert.Equal(3, run.Printed.Split("Match started: seed ").Length - 1);
    }
}
