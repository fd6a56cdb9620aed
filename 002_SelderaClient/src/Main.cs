/*
 * Boots the client from its command-line arguments and moves between the menu, campaign, lobby,
 * match and map-lab screens. _Ready parses the arguments, loads game data, starts AI warm-up and
 * creates the GameSession. It then either starts a headless dedicated server, or builds and wires
 * the HUD, controller, sound, lab, lobby, menu and campaign nodes and lets the arguments pick the
 * first screen. Matches are entered through EnterMatchView and left through LeaveToMenu, which
 * drops any network peer and ends the session. _Process drives the timed automation: one-shot
 * debug hooks, a scripted bot, host auto-start and screenshots that quit the app after the last
 * one.
 */
using System.Globalization;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Ai;
using Seldera.Sim.Net;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

/// <summary>
/// Wires the app together. Screens: main menu → match (hot-seat / host / join), map lab overlay.
/// Also hosts the debug/automation hooks driven by command-line args.
/// </summary>
public partial class Main : Node
{
    /// <summary>
    /// ReloadData and F5 replace this field, and the lab and campaign read it through lambdas, so
    /// they always get the current instance.
    /// </summary>
    private GameData _data;

    private GameSession _session;
    private Hud _hud;
    private SfxPlayer _sfx;
    private PlayerController _pc;
    private MapLab _lab;
    private MainMenu _menu;
    private LobbyScreen _lobbyScreen;
    private CampaignScreen _campaign;
    private ConfirmationDialog _confirmLeave;
    private NetHost _host;
    private NetClient _client;
    /// <summary>
    /// Number of seats StartHotSeat creates; menu entries reset it to 2 and the lab's play button
    /// sets it.
    /// </summary>
    private int _playerCount = 2;

    private bool _demo;
    private bool _openLab;
    private bool _hotSeatArg;
    private ulong? _seedArg;
    private int? _hostPort;
    private int? _serverPort;
    private string _joinAddress;
    private string _nameArg;
    private string _lobbySeedArg = "";
    private LobbyMode? _modeArg;
    private float? _speedArg;
    private bool _autoStart;
    private bool _bot;
    /// <summary>
    /// Stays -1 until the first EnterMatchView, and RunBot does nothing while it is negative.
    /// </summary>
    private double _matchEnteredAt = -1;
    private int _botStep;
    private long _botTick;
    private double _botAt;
    private bool _botChatted;
    private bool _gallery;
    private string _missionArg;
    private bool _campaignArg;
    private bool _profilesArg;
    private bool _splashScene;
    private bool _splashArg;
    /// <summary>
    /// Camera distance used with --focus when no third value is given, and for the gallery layout.
    /// </summary>
    private float _galleryDistance = 42f;
    private Vector2? _galleryFocus;
    private string _shotPath;
    /// <summary>
    /// Screenshot n (from 0) is taken once _elapsed reaches _shotAfter + n * _shotEvery; with the
    /// defaults a single shot is taken at 4 s.
    /// </summary>
    private double _shotAfter = 4;
    private int _shotCount = 1;
    private double _shotEvery = 0.1;
    private int _shotTaken;
    private double _elapsed;

    // debug hooks
    private string _debugPlace;
    private string _debugSelect;
    /// <summary>
    /// Map-unit offset from the selected structure's centre where --place aims the pointer.
    /// </summary>
    private V2 _debugPlaceOffset = new V2(-10, 0);
    private int _debugPlayer;
    /// <summary>
    /// Set once the one-shot hooks have fired; it is never reset, so a second match in the same run
    /// does not repeat them.
    /// </summary>
    private bool _debugApplied;
    private Vector2? _debugShiftScroll;
    private bool _debugSpawnNotice;
    private bool _debugStats;
    private bool _debugElementNotice;
    private bool _debugSfx;
    private bool _debugCoreHit;
    private Element? _debugElement;
    /// <summary>
    /// Next _elapsed time at which the shift-scroll camera focus is logged.
    /// </summary>
    private double _nextScrollLog;

    private enum Screen { Menu, Campaign, Lobby, Match, Lab }
    private Screen _screen = Screen.Menu;
    /// <summary>
    /// Screen that closing the lab returns to: the menu when the lab was opened from it, otherwise
    /// the match.
    /// </summary>
    private Screen _labReturn = Screen.Match;
    /// <summary>
    /// Seed of the last hot-seat match, reused by the lab and by Shift+F5.
    /// </summary>
    private ulong _currentSeed;
    private string _computer;   // spec the hot-seat opponent uses (vs-ai / watch)
    private string _watchFirst; // spec player 1 uses (watch only)
    private bool _menuArg, _settingsArg, _customAiArg, _countdownArg;
    /// <summary>
    /// Pause state saved by OpenLab and restored by CloseLab.
    /// </summary>
    private bool _pausedBeforeLab;

    public override void _Ready()
    {
        // Arguments are parsed first because some of them (--profiles, --sfx-log) set static state
        // before any data or node is created.
        ParseArgs();
        _data = DataLoader.Load();
        AiWarmup.Start(_data, DataLoader.LoadAi(),
            e => GD.PrintErr("AI warm-up: " + e.Message));

        // Both the dedicated server and the UI paths need the session, so it is created before the
        // split.
        _session = new GameSession { Name = "Session" };
        AddChild(_session);

        // The dedicated path returns before any UI exists, so _hud stays null and _Process and
        // _UnhandledInput only count time or return.
        if (_serverPort is { } sp) { StartDedicated(sp); return; }

        var uiLayer = new CanvasLayer { Name = "UI" };
        AddChild(uiLayer);
        _hud = new Hud { Name = "Hud" };
        uiLayer.AddChild(_hud);
        _pc = new PlayerController { Name = "Controller" };
        AddChild(_pc);
        // The controller is initialised with the battlefield and its container before the HUD
        // receives the controller in Hud.Init.
        _pc.Init(_session, _hud.Battlefield, _hud.BattleContainer);
        _hud.Init(_session, _pc);
        // Settings are loaded before the SfxPlayer node is created so its static volume and mute
        // are already set.
        GameSettings.Load();
        SfxPlayer.Volume = GameSettings.SfxVolume;
        SfxPlayer.Muted = GameSettings.SfxMuted;
        _sfx = new SfxPlayer { Name = "Sfx" };
        AddChild(_sfx);
        _sfx.Init(_session, _hud.Battlefield.Rig);
        _hud.CoreAlertRaised += _sfx.PlayCoreAlert;
        _session.MarkerReceived += _ => _sfx.PlayMarker();
        // Chat is only printed when the scripted bot runs, to log it.
        _session.ChatReceived += c =>
        {
            if (_bot) GD.Print($"bot: chat [{ChatText.Clock(c.Time)}] player {c.Player}{(c.TeamOnly ? " (team)" : "")}: {c.Text}");
        };
        // Leaving always asks for confirmation first; the dialog's Confirmed event performs the
        // leave.
        _hud.LeaveRequested += () => _confirmLeave.PopupCentered();
        _hud.MissionRequested += StartMission;
        // LeaveToMenu with an empty message returns to the campaign screen when a mission was
        // running, otherwise to the menu.
        _hud.CampaignRequested += () => LeaveToMenu("", true);
        _hud.CampaignSectionRequested += section => { LeaveToMenu("", true); _campaign.ShowSection(section); };

        _lab = new MapLab { Name = "MapLab", Visible = false };
        // The lab gets a getter for the current data and ReloadData so it can refresh definitions
        // itself.
        _lab.Init(() => _data, ReloadData);
        uiLayer.AddChild(_lab);
        _lab.CloseRequested += ExitLab;
        // Playing a lab map closes the lab and restarts a hot-seat match with the chosen seed and
        // player count, with countdown; the current AI specs are kept as they are.
        _lab.PlayRequested += (seed, players) =>
        {
            _playerCount = players;
            CloseLab();
            StartHotSeat(seed, true);
        };

        _lobbyScreen = new LobbyScreen { Name = "Lobby", Visible = false };
        uiLayer.AddChild(_lobbyScreen);
        _lobbyScreen.LeaveRequested += () => LeaveToMenu();

        _menu = new MainMenu { Name = "Menu", Visible = false };
        uiLayer.AddChild(_menu);
        // NextInt64 never returns a negative value, so the cast to ulong always yields a valid
        // seed; clearing both specs makes every seat human.
        _menu.HotSeatRequested += () => { _playerCount = 2; _computer = _watchFirst = null; StartHotSeat((ulong)System.Random.Shared.NextInt64(), true); };
        _menu.CampaignRequested += () => ShowCampaign();
        _campaign = new CampaignScreen { Name = "Campaign", Visible = false };
        _campaign.Init(() => _data);
        uiLayer.AddChild(_campaign);
        _campaign.MissionRequested += StartMission;
        _campaign.BackRequested += () => ShowMenu();
        // Seat 0 stays human and seat 1 is driven by the chosen computer spec.
        _menu.VsComputerRequested += spec => { _playerCount = 2; _computer = spec; _watchFirst = null; StartHotSeat((ulong)System.Random.Shared.NextInt64(), true); };
        // Both seats are agents: first drives seat 0, second drives seat 1.
        _menu.WatchRequested += (first, second) => { _playerCount = 2; _watchFirst = first; _computer = second; StartHotSeat((ulong)System.Random.Shared.NextInt64(), true); };
        // A background match is started without countdown so the lab has a board to show; fromMenu
        // makes closing the lab return to the menu.
        _menu.MapLabRequested += () => { _computer = _watchFirst = null; StartHotSeat((ulong)System.Random.Shared.NextInt64()); OpenLab(fromMenu: true); };
        _menu.HostRequested += Host;
        _menu.JoinRequested += Join;

        _confirmLeave = new ConfirmationDialog { Title = "Leave match", DialogText = "Leave this match and go back to the menu?", OkButtonText = "Leave" };
        _confirmLeave.Confirmed += () => LeaveToMenu();
        uiLayer.AddChild(_confirmLeave);

        // CLI-driven entry
        var name = _nameArg ?? "Player";
        // Start-up priority: mission, then campaign, then host, then join, then a direct hot-seat
        // match, otherwise the menu.
        if (_missionArg != null) { StartMission(_missionArg); return; }
        if (_campaignArg)
        {
            ShowCampaign();
            if (_profilesArg) _campaign.OpenProfiles();
            return;
        }
        if (_hostPort is { } hp) { Host(name, hp); return; }
        if (_joinAddress != null) { JoinArg(name, _joinAddress); return; }
        // --menu (also set by --splash, --settings and --custom-ai) wins over every flag that
        // would start a hot-seat match or a screenshot run.
        if (!_menuArg && (_hotSeatArg || _shotPath != null))
        {
            StartHotSeat(_seedArg ?? (ulong)System.Random.Shared.NextInt64());
            if (_openLab) OpenLab();
            return;
        }
        // Show the splash first only when launched with no arguments (a double-click
        // or a plain run) so it never slows down the demo/shot/debug automation.
        if (_splashArg || OS.GetCmdlineUserArgs().Length == 0)
        {
            var splash = new SplashScreen { Name = "Splash" };
            uiLayer.AddChild(splash);
            splash.Finished += () =>
            {
                splash.QueueFree();
                ShowMenu();
            };
            return;
        }
        ShowMenu();
        // These open dialogs over the menu; the splash path returns earlier, so they only apply
        // without it.
        if (_settingsArg) _menu.OpenSettings();
        if (_customAiArg) _menu.OpenCustomAi();
    }

    /// <summary>
    /// Each user argument runs through one if/else chain, so a later argument overwrites an earlier
    /// one for the same field and unknown arguments are ignored. Many debug flags also set
    /// _hotSeatArg to start a local match at once. Decimal values use the invariant culture; a
    /// TryParse branch that fails falls through and the argument is dropped, whereas float.Parse
    /// and double.Parse throw on bad text.
    /// </summary>
    private void ParseArgs()
    {
        var inv = CultureInfo.InvariantCulture;
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (arg == "--demo") _demo = _hotSeatArg = true;
            else if (arg == "--menu") _menuArg = true;
            else if (arg == "--splash") { _menuArg = _splashArg = true; }
            else if (arg.StartsWith("--mission=")) _missionArg = arg[10..];
            else if (arg == "--campaign") _campaignArg = true;
            else if (arg == "--campaign-profiles") { _campaignArg = _profilesArg = true; }
            else if (arg.StartsWith("--profiles="))
            {
                // Backslashes become slashes and exactly one trailing slash is kept, so
                // "C:\saves\" becomes "C:/saves/".
                string dir = arg[11..].Replace('\\', '/').TrimEnd('/') + "/";
                DirAccess.MakeDirRecursiveAbsolute(dir);
                Campaigns.Root = dir;
            }
            else if (arg == "--settings") { _menuArg = _settingsArg = true; }
            else if (arg == "--custom-ai") { _menuArg = _customAiArg = true; }
            else if (arg == "--vs-ai" || arg.StartsWith("--vs-ai="))
            { _computer = arg.Length > 8 ? arg[8..] : "utility"; _hotSeatArg = true; }
            else if (arg == "--watch" || arg.StartsWith("--watch="))
            {
                // "--watch=a,b" puts a on seat 0 and b on seat 1; a single value is used for both
                // seats.
                var parts = arg.Length > 8 ? arg[8..].Split(',') : new[] { "utility:balanced:hard" };
                _watchFirst = parts[0];
                _computer = parts.Length > 1 ? parts[1] : parts[0];
                _hotSeatArg = true;
            }
            else if (arg == "--hotseat") _hotSeatArg = true;
            else if (arg == "--countdown") _countdownArg = true;
            else if (arg == "--maplab") _openLab = _hotSeatArg = true;
            else if (arg == "--gallery") _gallery = _hotSeatArg = true;
            else if (arg == "--splash-scene") _splashScene = _hotSeatArg = true;
            else if (arg.StartsWith("--focus="))
            {
                var bits = arg[8..].Split(',');
                // Format is --focus=x,y or --focus=x,y,distance.
                _galleryFocus = new Vector2(float.Parse(bits[0], inv), float.Parse(bits[1], inv));
                if (bits.Length > 2) _galleryDistance = float.Parse(bits[2], inv);
            }
            else if (arg.StartsWith("--seed=") && ulong.TryParse(arg[7..], out var s)) { _seedArg = s; _hotSeatArg = true; }
            else if (arg.StartsWith("--shot=")) _shotPath = arg[7..];
            else if (arg.StartsWith("--shot-after=") && double.TryParse(arg[13..], inv, out var shotAfter)) _shotAfter = shotAfter;
            else if (arg.StartsWith("--shot-count=") && int.TryParse(arg[13..], out var shotCount)) _shotCount = System.Math.Max(1, shotCount);
            else if (arg.StartsWith("--shot-every=") && double.TryParse(arg[13..], inv, out var shotEvery)) _shotEvery = shotEvery;
            else if (arg.StartsWith("--place=")) { _debugPlace = arg[8..]; _hotSeatArg = true; }
            else if (arg.StartsWith("--select=")) { _debugSelect = arg[9..]; _hotSeatArg = true; }
            else if (arg.StartsWith("--place-offset="))
            {
                var bits = arg[15..].Split(',');
                _debugPlaceOffset = new V2(double.Parse(bits[0], inv), double.Parse(bits[1], inv));
            }
            else if (arg.StartsWith("--player=") && int.TryParse(arg[9..], out var pid)) _debugPlayer = pid;
            else if (arg == "--spawn-notice") { _debugSpawnNotice = true; _hotSeatArg = true; }
            else if (arg == "--stats") { _debugStats = true; _hotSeatArg = true; }
            else if (arg == "--element-notice") { _debugElementNotice = true; _hotSeatArg = true; }
            else if (arg == "--sfx-test") { _debugSfx = true; _hotSeatArg = true; }
            else if (arg == "--sfx-log") SfxPlayer.LogPlays = true;
            else if (arg == "--core-hit") { _debugCoreHit = true; _hotSeatArg = true; }
            else if (arg.StartsWith("--add-element=") && System.Enum.TryParse<Element>(arg[14..], true, out var el))
            { _debugElement = el; _hotSeatArg = true; }
            else if (arg.StartsWith("--shift-scroll="))
            {
                var bits = arg[15..].Split(',');
                _debugShiftScroll = new Vector2(float.Parse(bits[0], inv), float.Parse(bits[1], inv));
                _hotSeatArg = true;
            }
            else if (arg == "--host" || arg.StartsWith("--host=")) _hostPort = arg.Length > 7 && int.TryParse(arg[7..], out var p) ? p : NetProtocol.DefaultPort;
            else if (arg == "--server" || arg.StartsWith("--server=")) _serverPort = arg.Length > 9 && int.TryParse(arg[9..], out var port) ? port : NetProtocol.DefaultPort;
            else if (arg.StartsWith("--join=")) _joinAddress = arg[7..];
            else if (arg.StartsWith("--name=")) _nameArg = arg[7..];
            else if (arg.StartsWith("--seed-text=")) _lobbySeedArg = arg[12..];
            else if (arg.StartsWith("--speed=") && float.TryParse(arg[8..], inv, out var spd)) _speedArg = LobbyState.NearestSpeed(spd);
            else if (arg == "--autostart") _autoStart = true;
            else if (arg == "--bot") _bot = true;
            else if (arg.StartsWith("--mode="))
                _modeArg = arg[7..] switch { "2v2" => LobbyMode.TwoVsTwo, "ffa" => LobbyMode.FreeForAll, _ => LobbyMode.OneVsOne };
        }
    }

    /// <summary>
    /// Called every frame, but only acts in a local match. While a shift-scroll test runs it logs
    /// the camera focus every 0.1 s; everything else fires once, on the first frame with _elapsed
    /// of at least 1 s. _elapsed counts from app start, not from the match.
    /// </summary>
    private void ApplyDebugHooks()
    {
        if (_session.Mode != GameSession.SessionMode.Local || !_session.HasMatch) return;
        if (_debugShiftScroll != null && _debugApplied && _elapsed >= _nextScrollLog)
        {
            _nextScrollLog = _elapsed + 0.1;
            string focus = _hud.Battlefield.Rig.Focus.ToString();
            // The hooks apply at about one second, so subtracting 1 roughly gives time since the
            // scroll began.
            GD.Print($"shift-scroll t={_elapsed - 1:0.00}s focus={focus}");
        }
        if (_debugApplied || _elapsed < 1.0) return;
        _debugApplied = true;
        var w = _session.World;
        if (_debugSpawnNotice)
        {
            _hud.ShowSpawnNotice();
            // The first two nodes not removed are marked as spawns on the minimap.
            foreach (var n in w.Nodes.Where(n => !n.Removed).Take(2)) _hud.Side.Minimap.MarkSpawn(n.Id);
        }
        if (_debugStats) _hud.ShowStats();
        if (_debugElementNotice) _hud.ShowElementNotice();
        if (_debugSfx) _sfx.PlayAllTest();
        if (_debugCoreHit)
            GetTree().CreateTimer(0.4).Timeout += () =>
            {
                foreach (var pl in w.Players)
                {
                    var core = w.GetStructure(pl.CoreId);
                    if (core != null) Combat.ApplyDamage(w, core, 100);
                }
            };
        if (_debugShiftScroll is { } frac)
        {
            var rect = _hud.BattleContainer.GetGlobalRect();
            _pc.DebugMouse = rect.Position + rect.Size * frac;
            _pc.DebugShift = true;
            _nextScrollLog = _elapsed;
        }
        // The local player is switched first, so the element command and the own/enemy selection
        // below use that id.
        _session.LocalPlayerId = _debugPlayer;
        if (_debugElement is { } element) _session.Send(new ChooseElementCommand(_debugPlayer, element));
        // optionally select a structure; "enemy:" prefix picks the nearest one the local player does NOT own
        bool enemy = _debugSelect?.StartsWith("enemy:") == true;
        string selectId = enemy ? _debugSelect[6..] : _debugSelect;
        var mid = new V2(w.Map.Width / 2.0, w.Map.Height / 2.0);
        if (selectId != null)
        {
            // != and == have equal precedence and group left to right, so this reads (Owner !=
            // player) == enemy: enemy structures with the prefix, own ones without. The match
            // nearest the map centre wins.
            var target = w.Structures.Where(s => s.Def.Id == selectId && s.Owner != _debugPlayer == enemy)
                .OrderBy(s => V2.Distance(s.Center, mid)).FirstOrDefault();
            if (target != null)
            {
                _hud.Battlefield.Rig.CenterOn(new Vector2((float)target.Center.X, (float)target.Center.Y));
                _hud.Battlefield.Rig.SetDistance(48);
                _pc.Select(target.Id);
            }
        }
        if (_debugPlace != null)
        {
            var rect = _hud.BattleContainer.GetGlobalRect();
            // SelectedId comes from the selection just made, so --select plus --place builds off
            // that structure.
            var sel = w.GetStructure(_pc.SelectedId);
            if (sel != null)
            {
                // Building off the selected structure: aim the pointer at its centre plus the offset.
                var anchor = sel.Center + _debugPlaceOffset;
                var cam = _hud.Battlefield.Rig.Camera;
                _pc.BeginPlacement(_debugPlace);
                // UnprojectPosition gives a point inside the battlefield viewport; adding the
                // container's global position turns it into the pointer position.
                _pc.DebugMouse = rect.Position + cam.UnprojectPosition(new Godot.Vector3((float)anchor.X, 0, (float)anchor.Y));
                return;
            }
            // Only units whose role is Nodejack take this path; NodejackId 0 marks a node with no
            // extractor on it.
            if (w.Data.Units.TryGetValue(_debugPlace, out var unit) && unit.Role == InfraRole.Nodejack)
            {
                // Extractors: aim at the free resource node nearest the local player's core.
                var core = w.GetStructure(w.Players[_debugPlayer].CoreId);
                var node = core == null ? null
                    : w.Nodes.Where(n => !n.Removed && n.NodejackId == 0)
                             .MinBy(n => V2.Distance(n.Center, core.Center));
                if (node != null)
                {
                    _hud.Battlefield.Rig.CenterOn(new Vector2((float)node.Center.X, (float)node.Center.Y));
                    _hud.Battlefield.Rig.SetDistance(48);
                    _pc.BeginPlacement(_debugPlace);
                    _pc.DebugMouse = rect.Position + rect.Size / 2;
                    return;
                }
            }
            // Otherwise click an empty spot near the local player's rightmost generator, or its core.
            var home = w.Structures.Where(s => s.Owner == _debugPlayer && s.Def.Role == InfraRole.Relay)
                           .OrderByDescending(s => s.Center.X).FirstOrDefault()
                         ?? w.GetStructure(w.Players[_debugPlayer].CoreId);
            if (home != null)
            {
                _hud.Battlefield.Rig.CenterOn(new Vector2((float)home.Center.X + 6, (float)home.Center.Y + 2));
                _hud.Battlefield.Rig.SetDistance(48);
            }
            _pc.BeginPlacement(_debugPlace);
            _pc.DebugMouse = rect.Position + rect.Size / 2;
        }
    }

    public override void _Process(double delta)
    {
        _elapsed += delta;
        // Without a HUD (dedicated server) only time is counted.
        if (_hud == null) return;
        ApplyDebugHooks();
        RunBot();
        // Auto-start fires once, when every lobby seat is filled.
        if (_autoStart && _host is { InMatch: false } h && h.Lobby.Seats.All(s => !s.Empty))
        {
            _autoStart = false;
            h.StartMatch();
        }
        if (_shotPath == null || _elapsed < _shotAfter + _shotTaken * _shotEvery) return;
        // With several shots ".png" gets a two-digit index, so shot.png becomes shot_00.png,
        // shot_01.png and so on.
        string path = _shotCount == 1 ? _shotPath : _shotPath.Replace(".png", $"_{_shotTaken:00}.png");
        // The splash scene is captured from the battlefield's own viewport instead of the main
        // one.
        var image = _splashScene ? _hud.Battlefield.GetViewport().GetTexture().GetImage() : GetViewport().GetTexture().GetImage();
        image.SavePng(path);
        GD.Print("Saved screenshot " + path);
        // The app quits only after the last requested screenshot.
        if (++_shotTaken < _shotCount) return;
        _shotPath = null;
        GetTree().Quit();
    }

    // ------------------------------------------------------------- screens

    private void RunBot()
    {
        // Runs a fixed script, one step per frame, each step gated on seconds since play started.
        if (!_bot || !_session.HasMatch || _matchEnteredAt < 0) return;
        // The script's clock starts when play does, after the countdown; orders before it are declined.
        if (!_session.World.Started) _matchEnteredAt = _elapsed;
        double t = _elapsed - _matchEnteredAt;
        int me = _session.LocalPlayerId;
        // In a networked match the bot sends one chat message after 3 s.
        if (_session.IsNetworked && !_botChatted && t > 3)
        {
            _botChatted = true;
            _session.SendChat("hello from " + _session.LocalPlayer.Name, false);
        }
        switch (_botStep)
        {
            // At 1 s: pick Air and put picket_turret in common slot 0.
            case 0 when t > 1:
                _session.Send(new ChooseElementCommand(me, Element.Air));
                _session.Send(new SetCommonSlotCommand(me, 0, "picket_turret"));
                _botStep = 1;
                break;
            case 1 when t > 2:
            {
                var w = _session.World;
                var core = w.GetStructure(_session.LocalPlayer.CoreId);
                var toward = new V2(w.Map.Width / 2.0, w.Map.Height / 2.0) - core.Center;
                var def = w.Data.Units["picket_turret"];
                // Scans a 25×25 grid of tiles, offsets -12 to 12 around the core's corner plus 3,
                // keeps valid placements, and takes the one whose centre (tile + 1.5) is nearest
                // the point 9 units from the core toward the map centre. (-1, -1) means none was
                // valid: nothing is sent but the line is still printed.
                var spot = Enumerable.Range(-12, 25).SelectMany(dy => Enumerable.Range(-12, 25)
                        .Select(dx => (x: core.X + 3 + dx, y: core.Y + 3 + dy)))
                    .Where(p => Placement.Validate(w, me, def, p.x, p.y).Ok)
                    .OrderBy(p => V2.Distance(new V2(p.x + 1.5, p.y + 1.5), core.Center + toward.Normalized() * 9))
                    .FirstOrDefault((x: -1, y: -1));
                if (spot.x >= 0) _session.Send(new PlaceCommand(me, "picket_turret", spot.x, spot.y, Facing.East));
                GD.Print($"bot: placing picket at {spot}");
                _botStep = 2;
                break;
            }
            case 2 when t > 5:
                // Pausing is only toggled in a networked match; the log line is printed either
                // way.
                if (_session.IsNetworked) _session.TogglePause();
                GD.Print("bot: pause");
                _botStep = 3;
                break;
            case 3 when t > 10:
                // A resume, not a toggle: another player may have resumed first.
                _session.Net?.RequestPause(false);
                GD.Print($"bot: resume; structures {_session.World.Structures.Count(s => s.Owner == me)}, flux {_session.LocalPlayer.Flux:0}");
                _botStep = 4;
                break;
            case 4 when t > 12:
                // Tick and wall time are recorded at 12 s so step 5 can measure ten seconds of
                // play.
                _botTick = _session.World.Tick;
                _botAt = _elapsed;
                _botStep = 5;
                break;
            case 5 when t > 22:
                // Match time is ticks elapsed times Dt, printed against real seconds to show the
                // effective speed.
                GD.Print($"bot: speed {_session.Speed:0.##}×, {(_session.World.Tick - _botTick) * _session.World.Dt:0.0} s of match time in {_elapsed - _botAt:0.0} s");
                _botStep = 6;
                break;
        }
    }

    /// <summary>
    /// Each screen method hides the others, detaches the lobby screen and sets whether the
    /// controller processes input.
    /// </summary>
    private void ShowMenu(string message = "", bool error = true)
    {
        _screen = Screen.Menu;
        _campaign.Visible = false;
        _lobbyScreen.Detach();
        _pc.ProcessMode = ProcessModeEnum.Disabled;
        _menu.ShowWith(message, error);
    }

    private void ShowCampaign(string select = null)
    {
        _screen = Screen.Campaign;
        _menu.Visible = false;
        _lobbyScreen.Detach();
        _pc.ProcessMode = ProcessModeEnum.Disabled;
        _campaign.ShowWith(select);
    }

    /// <summary>
    /// Shared by local starts, missions and the network MatchEntered events; it also resets the bot
    /// clock and script.
    /// </summary>
    private void EnterMatchView()
    {
        _screen = Screen.Match;
        _menu.Visible = _campaign.Visible = false;
        _lobbyScreen.Detach();
        _pc.ProcessMode = ProcessModeEnum.Inherit;
        _hud.Battlefield.BuildFor(_session);
        _pc.Reset();
        _hud.OnMatchStarted();
        _matchEnteredAt = _elapsed;
        _botStep = 0;
    }

    /// <summary>
    /// The mission id is read before the session is ended; with no message a running mission
    /// returns to the campaign with it selected, while any message goes to the menu.
    /// </summary>
    private void LeaveToMenu(string message = "", bool error = true)
    {
        string mission = _session.Scenario?.Definition.Id;
        if (_screen == Screen.Lab) CloseLab();
        _host?.Leave();
        _client?.Leave();
        _host = null;
        _client = null;
        _session.EndMatch();
        if (mission != null && message.Length == 0) ShowCampaign(mission);
        else ShowMenu(message, error);
    }

    /// <summary>
    /// Loads the mission, optionally applies veteran difficulty, starts the scenario and adds one
    /// agent per scenario entry. Any exception on the way returns to the menu with the error text.
    /// </summary>
    private void StartMission(string id)
    {
        try
        {
            var scenarioDef = Campaigns.Load(id);
            if (Campaigns.Veteran)
                scenarioDef.MakeVeteran(DataLoader.LoadAi().Utility.Difficulties.Keys.ToList());
            _computer = _watchFirst = null;
            _session.StartScenario(_data, scenarioDef, Campaigns.CompletedSet(),
                Campaigns.Callsign, Campaigns.Manifest);
            foreach (var ag in scenarioDef.Agents)
            {
                var opts = new AgentOptions
                {
                    Seed = Rng.Hash(scenarioDef.Setup.Seed, (ulong)ag.Player, 77, 0),
                    Config = CustomAi.For(ag.Spec, DataLoader.LoadAi()),
                    Elements = ag.Elements,
                    MaxElements = scenarioDef.PlayerRules.TryGetValue(ag.Player, out var rules) && rules.MaxElements is int max ? max : ag.MaxElements,
                };
                _session.AddAgent(Agents.Create(ag.Spec, opts), ag.Player, ag.Spec, opts);
            }
            EnterMatchView();
            // Only the first stage's focus, if set, moves the camera.
            if (scenarioDef.Stages[0].Focus is { } f)
                _hud.Battlefield.Rig.CenterOn(new Vector2((float)f.X, (float)f.Y));
        }
        catch (System.Exception e)
        {
            GD.PrintErr("Mission error: " + e.Message);
            LeaveToMenu("Could not start mission: " + e.Message);
        }
    }

    private void StartHotSeat(ulong seed, bool countdown = false)
    {
        _currentSeed = seed;
        var setup = new MatchSetup
        {
            Seed = _currentSeed,
            CountdownSeconds = countdown || _countdownArg ? _data.Balance.Rules.StartCountdownSeconds : 0.0,
        };
        // Two computer players with the same display name get numbered names so their
        // plaques differ; otherwise the plain name is kept. Player order matches team order.
        bool mirrored = _watchFirst != null && _computer != null
                        && Agents.DisplayName(_watchFirst) == Agents.DisplayName(_computer);
        for (int i = 0; i < _playerCount; i++)
        {
            // Kind gives _watchFirst for seat 0 and _computer for every other seat; seats with no
            // spec get "Player n" and stay human.
            string kind = Kind(i), name = kind != null
                ? Agents.DisplayName(kind) + (mirrored ? $" #{i + 1}" : "")
                : $"Player {i + 1}";
            setup.Players.Add(new PlayerSetup { Name = name, Team = i, ColorIndex = i });
        }
        // A gallery layout wins over the splash layout; without either the session builds its own
        // map.
        _session.StartMatch(_data, setup, _gallery ? GalleryScenario.Layout() : _splashScene ? SplashScenario.Layout() : null);
        if (_computer != null || _watchFirst != null)
        {
            var aiConfig = DataLoader.LoadAi();
            for (int i = 0; i < _playerCount; i++)
            {
                string kind = Kind(i);
                if (kind == null) continue;
                // Each agent gets its own RNG stream derived from the match seed.
                var opts = new AgentOptions { Seed = Rng.Hash(seed, (ulong)i, 77, 0), Config = CustomAi.For(kind, aiConfig) };
                _session.AddAgent(Agents.Create(kind, opts), i, kind, opts);
            }
        }
        // Watching makes the session spectate, as both seats are agents.
        _session.Spectating = _watchFirst != null;
        EnterMatchView();
        // --gallery / --splash-scene install a fixed showcase layout, then re-centre the camera.
        if (_gallery)
        {
            GalleryScenario.Apply(_session);
            _hud.Battlefield.Rig.CenterOn(_galleryFocus ?? new Vector2(28, 22));
            _hud.Battlefield.Rig.SetDistance(_galleryDistance);
        }
        if (_splashScene) SplashScenario.Apply(_session, _hud.Battlefield.Rig);
        if (_demo)
        {
            DemoScenario.Apply(_session);
            var map = _session.World.Map;
            _hud.Battlefield.Rig.CenterOn(new Vector2(map.Width * 0.5f, map.Height * 0.5f));
            _hud.Battlefield.Rig.SetDistance(62);
        }
        // --focus also moves the camera outside the gallery, after any demo centring.
        if (!_gallery && _galleryFocus is { } f)
        {
            _hud.Battlefield.Rig.CenterOn(f);
            _hud.Battlefield.Rig.SetDistance(_galleryDistance);
        }
        GD.Print($"Match started: seed {seed}, map {_session.World.Map.Width}x{_session.World.Map.Height}, {_session.World.Map.IslandCount} islands, land {_session.World.Map.LandFraction():P0}");
    }

    private void Host(string name, int port)
    {
        var host = new NetHost { Name = "NetHost" };
        AddChild(host);
        var err = host.Start(_session, port, name);
        if (err != Error.Ok)
        {
            host.QueueFree();
            ShowMenu($"Couldn't host on port {port} ({err}). Is another game using it?");
            return;
        }
        _host = host;
        // Only configured when an option was given; a missing mode uses the enum's default value
        // and a missing speed keeps the lobby's speed.
        if (_modeArg != null || _lobbySeedArg.Length > 0 || _speedArg != null)
            host.Configure(_modeArg.GetValueOrDefault(), _lobbySeedArg, _speedArg ?? host.Lobby.Speed);
        // Host notices go to the lobby log and, during a match, to a toast.
        host.Notice += msg =>
        {
            _lobbyScreen.Log(msg);
            if (_session.HasMatch) _hud.Toast(msg, Palette.Text);
        };
        host.MatchEntered += EnterMatchView;
        _menu.Visible = false;
        _screen = Screen.Lobby;
        // Lists IPv4 addresses (those with a dot), skipping loopback 127.x and link-local
        // 169.254.x.
        var addresses = string.Join(", ", Godot.IP.GetLocalAddresses().Where(a => a.Contains('.') && !a.StartsWith("127.") && !a.StartsWith("169.254.")));
        _lobbyScreen.Show(host, "Hosting", $"Port {port}. Others join with your address{(addresses.Length > 0 ? " (" + addresses + ")" : "")}. Over the internet, forward UDP port {port} on your router.");
    }

    private void JoinArg(string name, string address)
    {
        int port = NetProtocol.DefaultPort;
        // "host:7000" splits into "host" and port 7000; without a colon after position 0, or with
        // a port that does not parse, the whole text is the address on the default port.
        int colon = address.LastIndexOf(':');
        if (colon > 0 && int.TryParse(address[(colon + 1)..], out var p)) { port = p; address = address[..colon]; }
        Join(name, address, port);
    }

    private void Join(string name, string address, int port)
    {
        var client = new NetClient { Name = "NetClient" };
        AddChild(client);
        var err = client.Connect(_session, address, port, name);
        if (err != Error.Ok)
        {
            client.QueueFree();
            ShowMenu($"Couldn't connect to {address}:{port} ({err})");
            return;
        }
        _client = client;
        client.Notice += msg =>
        {
            _lobbyScreen.Log(msg);
            if (_session.HasMatch) _hud.Toast(msg, Palette.Invalid);
        };
        client.MatchEntered += EnterMatchView;
        // A closed connection leaves to the menu showing the reason.
        client.Closed += reason => LeaveToMenu(reason);
        client.Welcomed += () =>
        {
            // Options are applied only after the welcome, and only by the lobby leader, once the
            // first lobby (which the host sends after the welcome) shows who leads. Seed text
            // alone does not trigger them here.
            if (_modeArg != null || _speedArg != null)
            {
                // The local function removes itself on the first lobby update, so options are
                // applied once at most.
                void Apply()
                {
                    client.LobbyChanged -= Apply;
                    if (client.IsLeader)
                        client.Configure(_modeArg ?? client.Lobby.Mode, _lobbySeedArg, _speedArg ?? client.Lobby.Speed);
                }
                client.LobbyChanged += Apply;
            }
        };
        _menu.Visible = false;
        _screen = Screen.Lobby;
        _lobbyScreen.Show(client, "Joining", $"{address}:{port}");
    }

    /// <summary>
    /// Runs the host without UI; a failed start exits the process with code 1.
    /// </summary>
    private void StartDedicated(int port)
    {
        var host = new NetHost { Name = "NetHost" };
        AddChild(host);
        var err = host.Start(_session, port, "", dedicated: true);
        if (err != Error.Ok) { GD.PrintErr($"Couldn't host on port {port}: {err}"); GetTree().Quit(1); return; }
        _host = host;
        if (_modeArg != null || _lobbySeedArg.Length > 0 || _speedArg != null)
            host.Configure(_modeArg.GetValueOrDefault(), _lobbySeedArg, _speedArg ?? host.Lobby.Speed);
        host.Notice += msg => GD.Print(msg);
        // _Process returns early without a HUD, so auto-start here checks on each lobby change
        // instead.
        host.LobbyChanged += () =>
        {
            if (_autoStart && !host.InMatch && host.Lobby.Seats.All(s => !s.Empty))
                host.StartMatch();
        };
    }

    private void OpenLab(bool fromMenu = false)
    {
        // The lab is unavailable in networked matches; the match is paused under it and the old
        // pause state is saved.
        if (_session.IsNetworked) return;
        _pausedBeforeLab = _session.Paused;
        _session.Paused = true;
        _pc.ProcessMode = ProcessModeEnum.Disabled;
        _labReturn = fromMenu ? Screen.Menu : Screen.Match;
        _screen = Screen.Lab;
        _lab.Open(_currentSeed, _playerCount);
    }

    private void CloseLab()
    {
        // Closing always goes back to the match view with the saved pause state.
        _lab.Visible = false;
        _screen = Screen.Match;
        _session.Paused = _pausedBeforeLab;
        _pc.ProcessMode = ProcessModeEnum.Inherit;
    }

    private void ExitLab()
    {
        // A lab opened from the menu ends its background match and returns to the menu.
        if (_labReturn == Screen.Menu) LeaveToMenu();
        else CloseLab();
    }

    private GameData ReloadData()
    {
        // On failure the error is printed, null is returned and _data stays unchanged.
        try { _data = DataLoader.Load(); return _data; }
        catch (System.Exception e) { GD.PrintErr(e.Message); return null; }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Keys work only in a local, non-scenario match, or while the lab is open.
        if (_hud == null || _session.IsNetworked || _session.Scenario != null || !_session.HasMatch
            || _screen != Screen.Match && _screen != Screen.Lab) return;
        // F6 toggles the lab.
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F6 })
        {
            if (_screen == Screen.Lab) ExitLab();
            else OpenLab();
            GetViewport().SetInputAsHandled();
            return;
        }
        // dev: F5 reloads all data and starts a fresh match — shift for the
        // same map so a change is visible on the identical board.
        if (_screen == Screen.Lab || e is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.F5 } k) return;
        // A failed load keeps the old data and the current match.
        try { _data = DataLoader.Load(); }
        catch (System.Exception err) { _hud.Toast("Data error, keeping old values: " + err.Message, Palette.Invalid); GD.PrintErr(err.Message); GetViewport().SetInputAsHandled(); return; }
        StartHotSeat(k.ShiftPressed ? _currentSeed : (ulong)System.Random.Shared.NextInt64());
        _hud.Toast(k.ShiftPressed ? "Data reloaded · same map" : "Data reloaded · new map", Palette.Valid);
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Seat 0 uses the watch spec; every other seat uses the computer spec; null means human.
    /// </summary>
    private string Kind(int i) => i == 0 ? _watchFirst : _computer;
}
