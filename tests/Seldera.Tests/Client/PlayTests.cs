/*
 * Drives the client the way a player does. Tap and Mouse queue input events with the engine, and a
 * later frame consumes them, so Click steps a frame before the click and another after it. Menu
 * and Match start a ClientRun and wait until the menu or a match is on screen. Tests then find
 * nodes by type or name, press buttons by their text, and check the world, the session and the
 * labels shown. All and the other helpers are shared with the campaign, debug-flag and network
 * tests through a static using.
 */
using Godot;
using Seldera.Client;
using Seldera.Sim;

namespace Seldera.Tests.Client;

/// <summary>Local play from the menu and the command line, and what a player does inside a match.</summary>
[Collection("Client")]
public class PlayTests
{
    /// <summary>Every node below <paramref name="root"/>, with the engine's own parts of a control (a dialog's OK button, tab titles, an item list).</summary>
    internal static IEnumerable<T> All<T>(Node root) => root.GetChildren(true).SelectMany(c => All<Node>(c).Prepend(c)).OfType<T>();

    /// <summary>
    /// Unlike the campaign tests' version, this throws when no visible button has the text, so a
    /// missing button fails the test here.
    /// </summary>
    internal static Button Button(Node root, string text) => All<Button>(root).First(b => b.Text == text && b.IsVisibleInTree());

    /// <summary>A frame lays the screen out, then a left click on the middle of the control, which the next frame takes.</summary>
    internal static void Click(ClientRun run, Control control)
    {
        // This frame lays the control out, so its rectangle is current before its centre is read.
        run.Frames(1);
        var at = control.GetGlobalRect().GetCenter();
        // A control inside a subwindow, such as a popup list, reports a rectangle relative to that
        // window, so the window's position is added to give a point in the root window.
        if (control.GetWindow() is { } window && window != run.Tree.Root) at += new Vector2(window.Position.X, window.Position.Y);
        Mouse(at, MouseButton.Left);
        run.Frames(1);
    }

    /// <summary>A click on the visible button reading <paramref name="text"/> once a frame has shown it.</summary>
    internal static void Press(ClientRun run, Node root, string text)
    {
        run.Frames(1);
        Click(run, Button(root, text));
    }

    /// <summary>
    /// Matches the label text exactly, unlike the campaign tests' Shows, which accepts a label that
    /// contains the text.
    /// </summary>
    internal static bool Shows(Node root, string text) => All<Label>(root).Any(l => l.Text == text && l.IsVisibleInTree());

    /// <summary>A click on the OK button of the dialog with that title.</summary>
    internal static void Confirm(ClientRun run, string title) =>
        Click(run, All<Button>(All<AcceptDialog>(run.Tree.Root).First(d => d.Title == title && d.Visible)).Single());

    internal static void Tap(Key key, bool shift = false)
    {
        // Press and release are queued together, so the next frame sees one complete tap.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true, ShiftPressed = shift });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false, ShiftPressed = shift });
    }

    /// <summary>Opens the picker's item list and clicks the item.</summary>
    internal static void Choose(ClientRun run, OptionButton picker, string label)
    {
        Click(run, picker);
        // The item is searched for under the picker itself, among the engine's own parts that All
        // includes.
        Click(run, Button(picker, label));
    }

    static ClientRun Menu()
    {
        var run = ClientRun.Start("--menu");
        // Waits with Until's default frame cap.
        run.Until(() => run.Find<MainMenu>("Menu") is { Visible: true });
        return run;
    }

    [Fact]
    public void MenuHotSeatStartsATwoPlayerMatchWithTheCountdown()
    {
        using var run = Menu();
        Press(run, run.Tree.Root, "Hot-seat 1v1");
        run.Frames(2);
        Assert.False(run.Find<MainMenu>("Menu").Visible);
        Assert.Equal(["Player 1", "Player 2"], run.Session.World.Players.Select(p => p.Name));
        Assert.False(run.Session.World.Started);
        // The match start is already printed, but the world has not started while the countdown
        // runs.
        Assert.True(Shows(run.Tree.Root, "Match starts in"));
        Assert.Contains("Match started: seed ", run.Printed);
    }

    [Fact]
    public void MenuPlayVsComputerUsesThePickersAndSavesThem()
    {
        using var run = Menu();
        var menu = run.Find<MainMenu>("Menu");
        // The pickers are told apart by their tooltips; Single requires a unique match, while
        // First takes the earliest picker with the difficulty tip.
        Choose(run, All<OptionButton>(menu).Single(o => o.TooltipText == "How the computer plays"), "balanced");
        Choose(run, All<OptionButton>(menu).First(o => o.TooltipText == "How well it plays"), "1 · novice");
        Choose(run, All<OptionButton>(menu).Single(o => o.TooltipText.StartsWith("Which elements the computer takes")), "Fire only");
        Press(run, menu, "Play vs computer");
        run.Frames(2);
        // The computer's name carries the personality, difficulty and element picks.
        Assert.Equal("Computer (balanced, novice, Fire)", run.Session.World.Players[1].Name);
        Assert.True(run.Session.IsComputer(1) && !run.Session.IsComputer(0));
        // The picks are saved to settings.cfg in the user directory.
        string cfg = File.ReadAllText(Path.Combine(ClientRun.UserDir, "settings.cfg"));
        Assert.Contains("difficulty=\"novice\"", cfg);
        Assert.Contains("elements=\"Fire\"", cfg);
    }

    [Fact]
    public void MenuWatchSpectatesTwoComputersAndQuitEndsTheProgram()
    {
        using var run = Menu();
        // Both rows as a user sets them, whatever an earlier run saved.
        var menu = run.Find<MainMenu>("Menu");
        // Every picker with a given tooltip gets the same choice, so both computers' rows are set
        // alike.
        foreach (var (tip, label) in new[] { ("How this computer plays", "balanced"), ("How well it plays", "5 · hard"), ("Which elements it takes (a single element never adds a second)", "Random elements") })
            foreach (var picker in All<OptionButton>(menu).Where(o => o.TooltipText == tip))
                Choose(run, picker, label);
        Press(run, menu, "Watch");
        run.Frames(2);
        Assert.True(run.Session.Spectating);
        Assert.Equal(["Computer (balanced, hard) #1", "Computer (balanced, hard) #2"], run.Session.World.Players.Select(p => p.Name));
        Assert.True(Shows(run.Tree.Root, "Watching Computer (balanced, hard) #1"));
        Press(run, run.Find<Hud>("Hud"), "Menu");
        Confirm(run, "Leave match");
        run.Frames(2);
        Press(run, run.Find<MainMenu>("Menu"), "Quit");
        // Frames returns false once the program has ended, so Quit must end it within five frames.
        Assert.False(run.Frames(5));
    }

    // ------------------------------------------------------------------ inside a match

    /// <summary>A click on the button whose label inside it starts with <paramref name="text"/>.</summary>
    internal static void PressLabelled(ClientRun run, Node root, string text) =>
        Click(run, All<Button>(root).First(b => b.IsVisibleInTree() && All<Label>(b).Any(l => l.Text.StartsWith(text))));

    /// <summary>A run with its match on screen.</summary>
    internal static ClientRun Match(params string[] flags)
    {
        var run = ClientRun.Start(flags);
        // Waits up to 60 frames for a match whose world has passed tick 2.
        run.Until(() => run.Session is { HasMatch: true } && run.Session.World.Tick > 2, 60);
        return run;
    }

    /// <summary>
    /// The fixed seed gives every hot-seat test the same map.
    /// </summary>
    static ClientRun HotSeat() => Match("--hotseat", "--seed=7");

    /// <summary>Where a map point shows on the screen.</summary>
    static Vector2 Screen(ClientRun run, V2 at)
    {
        // The camera projects the map point, with map y as world z on the ground plane, and the
        // battle container's position turns that into a window position.
        var hud = run.Find<Hud>("Hud");
        return hud.BattleContainer.GetGlobalRect().Position
            + hud.Battlefield.Rig.Camera.UnprojectPosition(new Vector3((float)at.X, 0, (float)at.Y));
    }

    internal static void Mouse(Vector2 at, MouseButton button = MouseButton.None, bool shift = false)
    {
        // Motion comes first, so the pointer is over the point before any press and release.
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        // Without a button only the pointer moves, as the hover checks need.
        if (button == MouseButton.None) return;
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = at, GlobalPosition = at, ShiftPressed = shift });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = at, GlobalPosition = at, ShiftPressed = shift });
    }

    /// <summary>
    /// Exactly one unit picker may be visible.
    /// </summary>
    static UnitPicker Picker(ClientRun run) => All<UnitPicker>(run.Tree.Root).Single(p => p.Visible);

    // The cursor tip is the one label the HUD holds directly.
    static string Tip(ClientRun run) => All<Label>(run.Find<Hud>("Hud")).Last(l => l.GetParent() is Hud).Text;

    [Fact]
    public void TechnologyPanelChoosesAnElementFillsSwapsAndUnlocksSlots()
    {
        using var run = HotSeat();
        var hud = run.Find<Hud>("Hud");
        var me = run.Session.World.Players[0];
        PressLabelled(run, hud, "FIRE");
        run.Until(() => me.Tech.HasElement(Element.Fire), 10);
        Assert.True(Shows(hud, "Fire technology activated"));

        PressLabelled(run, hud, "Empty slot");
        run.Frames(1);
        PressLabelled(run, Picker(run), "Picket Turret");
        run.Until(() => me.Tech.CommonSlots[0] == "picket_turret", 10);

        // Unlocking the third slot costs 60, and afterwards the player holds 40 Flux, compared to
        // three decimal places.
        Press(run, hud, "Unlock 3rd · 60");
        Confirm(run, "Unlock third Fire slot");
        run.Until(() => me.Tech.Get(Element.Fire)!.ThirdUnlocked, 10);
        Assert.Equal(40, me.Flux, 3);

        // Each swap of a filled workshop slot costs 10 Flux, until the Flux runs out.
        string[] units = ["Crossrail", "Picket Turret"];
        // Five swaps alternate the two units. With 40 Flux at 10 per swap, the first four succeed
        // and end on Picket Turret: 30, 20, 10, then 0 Flux left. The fifth swap is refused with
        // the not-enough-Flux message.
        for (int i = 0; i < 5; i++)
        {
            Press(run, hud, "⇄");
            run.Frames(1);
            PressLabelled(run, Picker(run), units[i % 2]);
            run.Frames(6);
        }
        Assert.Equal("picket_turret", me.Tech.CommonSlots[0]);
        Assert.True(Shows(hud, "Not enough Flux (need 10)."));
    }

    [Fact]
    public void PlacingRotatesRepeatsWithShiftAndExplainsARefusal()
    {
        using var run = HotSeat();
        var hud = run.Find<Hud>("Hud");
        var pc = run.Find<PlayerController>("Controller");
        var w = run.Session.World;
        var core = w.GetStructure(w.Players[0].CoreId);
        var def = w.Data.Units["picket_turret"];
        PressLabelled(run, hud, "Empty slot");
        run.Frames(1);
        PressLabelled(run, Picker(run), "Picket Turret");
        run.Until(() => w.Players[0].Tech.CommonSlots[0] == "picket_turret", 10);
        // Two free spots near the Core, far enough apart that the first does not block the second.
        var spots = Enumerable.Range(-10, 21).SelectMany(dy => Enumerable.Range(-10, 21).Select(dx => (x: core.X + dx, y: core.Y + dy)))
            .Where(p => Placement.Validate(w, 0, def, p.x, p.y).Ok).OrderBy(p => V2.Distance(new V2(p.x, p.y), core.Center)).ToList();
        var first = spots[0];
        // The second spot is more than 6 tiles from the first in Manhattan distance.
        var second = spots.First(p => Math.Abs(p.x - first.x) + Math.Abs(p.y - first.y) > 6);
        // A footprint's centre is its top-left tile plus half the footprint on each axis.
        V2 Centre((int x, int y) p) => new(p.x + def.Footprint / 2.0, p.y + def.Footprint / 2.0);

        PressLabelled(run, hud, "Picket Turret");
        // Home centres the camera on the player's own core, so the nearby spots are on screen.
        Tap(Key.Home);
        run.Frames(2);
        Assert.Equal(PlayerController.Mode.Placing, pc.CurrentMode);

        // Over the Core itself the tip says why it can't go there (and a click, below, says it again).
        Mouse(Screen(run, core.Center));
        run.Frames(2);
        // The refusal text comes from Placement.Validate at the ghost tile, so the test does not
        // fix its wording.
        string refusal = Placement.Validate(w, 0, def, pc.GhostTile!.Value.X, pc.GhostTile.Value.Y).PrimaryMessage;
        Assert.StartsWith(refusal, Tip(run));

        Mouse(Screen(run, Centre(first)));
        run.Frames(2);
        Assert.StartsWith("Picket Turret  ◆40  ·  builds in", Tip(run));
        // R turns the facing once clockwise; both turrets must end up facing that way.
        var facing = pc.PlacingFacing;
        Tap(Key.R);
        // A shift-click places the turret and keeps placing mode, and the plain click on the
        // second spot then places again and returns to idle.
        Mouse(Screen(run, Centre(first)), MouseButton.Left, shift: true);
        run.Frames(2);
        Assert.Equal(PlayerController.Mode.Placing, pc.CurrentMode);
        Mouse(Screen(run, Centre(second)), MouseButton.Left);
        run.Until(() => w.Structures.Count(s => s.Def == def) == 2, 10);
        Assert.Equal(PlayerController.Mode.Idle, pc.CurrentMode);
        Assert.All(w.Structures.Where(s => s.Def == def), s => Assert.Equal(facing.RotateCw(), s.Facing));
        // The world's structures of this kind must be listed in the order they were clicked.
        Assert.Equal([first, second], w.Structures.Where(s => s.Def == def).Select(s => (s.X, s.Y)));

        PressLabelled(run, hud, "Picket Turret");
        // A click on the refused spot shows the refusal as the whole tip and places nothing.
        Mouse(Screen(run, core.Center), MouseButton.Left);
        run.Frames(2);
        Assert.Equal(refusal, Tip(run));
        Assert.Equal(2, w.Structures.Count(s => s.Def == def));
    }

    [Fact]
    public void ClickingAStructureInspectsIt()
    {
        using var run = HotSeat();
        var w = run.Session.World;
        var core = w.GetStructure(w.Players[1].CoreId);
        // The camera is centred on the enemy core first so that the click lands on it.
        run.Find<Hud>("Hud").Battlefield.Rig.CenterOn(new Vector2((float)core.Center.X, (float)core.Center.Y));
        Mouse(Screen(run, core.Center), MouseButton.Left);
        run.Frames(2);
        Assert.Equal(core.Id, run.Find<PlayerController>("Controller").SelectedId);
        var side = run.Find<Hud>("Hud").Side;
        Assert.True(Shows(side, "Conflux Engine") && Shows(side, "Player 2"));
        Assert.True(Shows(side, "HP 4000 / 4000"));
        // Escape clears the selection, and the side panel shows technology again.
        Tap(Key.Escape);
        run.Frames(2);
        Assert.True(Shows(side, "TECHNOLOGY"));
    }

    [Fact]
    public void CameraKeysPanZoomAndReturnHome()
    {
        using var run = HotSeat();
        var rig = run.Find<Hud>("Hud").Battlefield.Rig;
        var w = run.Session.World;
        var home = w.GetStructure(w.Players[0].CoreId).Center;
        Tap(Key.Home);
        run.Frames(2);
        Assert.Equal(new Vector2((float)home.X, (float)home.Y), rig.Focus);
        // D is held for 20 frames, with separate press and release events, to pan to the right.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.D, Pressed = true });
        run.Frames(20);
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.D, Pressed = false });
        run.Frames(2);
        Assert.True(rig.Focus.X > home.X + 1);
        float distance = rig.Distance;
        // Wheel up zooms in, which shortens the camera distance.
        Mouse(new Vector2(400, 324), MouseButton.WheelUp);
        run.Frames(2);
        Assert.True(rig.Distance < distance);
    }

    [Fact]
    public void KeysPauseChangeSpeedSwitchPlayerAndMute()
    {
        using var run = HotSeat();
        var hud = run.Find<Hud>("Hud");
        var session = run.Session;
        Tap(Key.P);
        run.Frames(2);
        // The tick is read once the pause has taken hold, and ten more frames must not advance it.
        long tick = session.World.Tick;
        run.Frames(10);
        Assert.Equal(tick, session.World.Tick);
        Assert.True(Shows(hud, "  ·  Player 1  ·  PAUSED"));
        Assert.NotNull(Button(hud, "Resume"));
        Tap(Key.P);
        // Two = taps give 2×, and one − then gives 1.5× with the match running again.
        Tap(Key.Equal);
        Tap(Key.Equal);
        run.Frames(2);
        Assert.Equal(2f, session.Speed);
        Assert.True(Shows(hud, "2×"));
        Tap(Key.Minus);
        run.Frames(2);
        Assert.True(Shows(hud, "1.5×") && session.World.Tick > tick);

        // Tab hands the local seat to player 2 in hot-seat.
        Tap(Key.Tab);
        run.Frames(2);
        Assert.Equal(1, session.LocalPlayerId);
        Assert.True(Shows(hud.Side, "Player 2"));

        bool muted = SfxPlayer.Muted;
        Tap(Key.M);
        run.Frames(2);
        Assert.Equal(!muted, SfxPlayer.Muted);
        // The mute state is written to settings.cfg as a lowercase true or false.
        Assert.Contains($"sfx_muted={(!muted).ToString().ToLowerInvariant()}", File.ReadAllText(Path.Combine(ClientRun.UserDir, "settings.cfg")));
        // A second M restores the mute setting, since it is saved to the shared settings file.
        Tap(Key.M);
        run.Frames(2);
    }

    [Fact]
    public void StatsPanelOpensFromItsButtonAndEscapeClosesIt()
    {
        using var run = HotSeat();
        var stats = All<StatsPanel>(run.Tree.Root).Single();
        Press(run, run.Find<Hud>("Hud"), "Stats");
        run.Frames(2);
        Assert.True(stats.Visible);
        Assert.True(Shows(stats, "Flux gained") && Shows(stats, "Player 1") && Shows(stats, "Player 2"));
        Tap(Key.Escape);
        run.Frames(2);
        Assert.False(stats.Visible);
        // A second Escape opens the panel again, so Escape toggles it.
        Tap(Key.Escape);
        run.Frames(2);
        Assert.True(stats.Visible);
    }

    [Fact]
    public void LeavingAsksFirstThenSavesTheMatchLogAndShowsTheMenu()
    {
        using var run = HotSeat();
        // Only matches of 20 s or more keep a log: 4× speed gets there in about five seconds.
        for (int i = 0; i < 3; i++) Tap(Key.Equal);
        run.Until(() => run.Session.World.Time >= 20, 400);
        Press(run, run.Find<Hud>("Hud"), "Menu");
        Assert.True(All<ConfirmationDialog>(run.Tree.Root).Single(d => d.Title == "Leave match").Visible);
        Assert.True(run.Session.HasMatch);
        Confirm(run, "Leave match");
        run.Frames(2);
        Assert.False(run.Session.HasMatch);
        Assert.True(run.Find<MainMenu>("Menu").Visible);
        // The path is cut from the one printed line that starts with the log prefix; exactly one
        // such line must exist.
        string path = run.Printed.Split('\n').Single(l => l.StartsWith("Match log saved: "))["Match log saved: ".Length..].Trim();
        // Backslashes become forward slashes on both sides before the prefix is compared.
        Assert.StartsWith(Path.Combine(ClientRun.UserDir, "telemetry").Replace('\\', '/'), path.Replace('\\', '/'));
        // The log's first line names the hot-seat mode.
        Assert.Contains("\"hot-seat\"", File.ReadLines(path).First());
    }

    [Theory]
    [InlineData(false, "PLAYER 1 WINS")]
    [InlineData(true, "DRAW")]
    public void TheLastCoreStandingWinsAndNoneLeftIsADraw(bool both, string banner)
    {
        using var run = HotSeat();
        var w = run.Session.World;
        // A fought-out battle, shortened: the Cores take the damage the fight would have dealt.
        foreach (var p in w.Players.Skip(both ? 0 : 1))
        {
            var core = w.GetStructure(p.CoreId);
            // Damage equal to the core's current HP destroys it.
            Combat.ApplyDamage(w, core, core.Hp);
        }
        run.Until(() => w.GameOver, 10);
        run.Frames(2);
        Assert.True(Shows(run.Find<Hud>("Hud"), banner));
    }
}
