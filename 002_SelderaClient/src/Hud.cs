/*
 * Builds and runs the in-match HUD. The battlefield renders into a SubViewport on the left with
 * the side panel beside it, and a separate overlay Control is laid over the battlefield's screen
 * rect each frame. Init must run after _Ready and before the match is shown: it hands the session
 * and player controller to every sub-panel and subscribes OnEvents to the session's simulation
 * events. Each frame, _Process refreshes the top bar and network pause panel, expires toasts, and
 * fades the timed notices. Each notice is driven by a wall-clock timestamp field that is compared
 * with the current time, while OnEvents and the Show methods only restart those timestamps.
 * OnMatchStarted clears all per-match state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Net;

namespace Seldera.Client;

public partial class Hud : Control
{
	/// <summary>
	/// Shared key help. _Process picks the hot-seat or networked variant, or a short fixed line
	/// when a scenario is running.
	/// </summary>
	private const string HelpCommon = "LMB select / place · Shift+LMB place again · RMB / R rotate · Esc cancel / stats · MMB or Space+drag pan · Shift scroll toward cursor · Wheel zoom · Home core · RMB minimap: ping team · P pause · M mute";
	private const string HelpHotSeat = HelpCommon + " · Tab switch player · −/+ speed · F5 new map + reload data · F6 map lab";
	private const string HelpNetworked = HelpCommon + " · Enter chat";

	/// <summary>
	/// Created in _Ready, so these are null until the node has entered the tree.
	/// </summary>
	public SubViewportContainer BattleContainer { get; private set; } = null!;
	public BattlefieldView Battlefield { get; private set; } = null!;
	public SidePanel Side { get; private set; } = null!;

	public event Action? LeaveRequested;
	public event Action<string>? MissionRequested;
	public event Action? CampaignRequested;
	public event Action<string>? CampaignSectionRequested;
	public event Action? CoreAlertRaised;

	/// <summary>
	/// Null until Init; _Process checks _session with ?. and returns before anything else touches
	/// these.
	/// </summary>
	private GameSession _session = null!;
	private PlayerController _pc = null!;
	private Control _battleOverlay = null!;
	private WorldOverlay2D _bars = null!;
	private Label _timer = null!, _status = null!, _speed = null!, _ping = null!, _netText = null!;
	private Button _pause = null!, _netResume = null!, _netDrop = null!, _statsButton = null!, _slower = null!, _faster = null!;
	private HBoxContainer _speedBox = null!;
	private PanelContainer _netPanel = null!;
	private ScenarioPanel _mission = null!;
	private MissionCard _card = null!;
	private CampaignComms _comms = null!;
	private VBoxContainer _toasts = null!;
	private ChatBox _chat = null!;
	private Label _cursorTip = null!;
	private Label _banner = null!, _help = null!, _spawnNotice = null!;
	private VBoxContainer _bannerTeam = null!;
	private StatsPanel _stats = null!;
	/// <summary>
	/// Notice timestamps are seconds from Time.GetTicksMsec. NegativeInfinity makes the age
	/// infinite, which keeps the notice hidden until a Show call stamps it.
	/// </summary>
	private double _spawnNoticeAt = double.NegativeInfinity;
	private Control _elementNotice = null!;
	private double _elementNoticeAt = double.NegativeInfinity;
	/// <summary>
	/// Public static timings are shared by every Hud and read fresh each frame, so changing them
	/// affects notices already on screen.
	/// </summary>
	public static float ElementNoticeHold = 2.5f;
	public static float ElementNoticeFade = 3.5f;
	private static readonly Color ElementNoticeColor = new("ffd166");
	public static float SpawnNoticeAlpha = 0.6f;
	public static float SpawnNoticeHold = 0.4f;
	public static float SpawnNoticeFade = 3.4f;
	private Control _coreAlert = null!;
	private double _coreAlertAt = double.NegativeInfinity;
	/// <summary>
	/// Measured in simulation seconds against World.Time, unlike the display timings, which use
	/// wall-clock seconds.
	/// </summary>
	public static double CoreAlertRearmSeconds = 45.0;
	public static float CoreAlertHold = 1.8f;
	public static float CoreAlertFade = 2.2f;
	private static readonly Color CoreAlertColor = new("ff5a48");
	private Label _eliminated = null!;
	private double _eliminatedAt = double.NegativeInfinity;
	public static float EliminatedHold = 2.5f;
	public static float EliminatedFade = 2.5f;
	private Control _countdown = null!;
	private Label _countdownTitle = null!, _countdownNumber = null!, _countdownHint = null!;
	private double _goAt = double.NegativeInfinity;
	/// <summary>
	/// Remembers last frame's countdown state so UpdateCountdown can detect the frame the match
	/// starts.
	/// </summary>
	private bool _wasCountingDown;
	private double _tipFlashUntil;
	private string _tipFlash = "";

	/// <summary>
	/// Each toast label paired with the wall-clock second it disappears; index 0 is the oldest.
	/// </summary>
	private readonly List<(Label Label, double ExpiresAt)> _toastItems = [];
	/// <summary>
	/// Last seen Core HP per player id; a drop between frames counts as a hit.
	/// </summary>
	private readonly Dictionary<int, double> _coreHp = [];
	/// <summary>
	/// World time of the most recent hit on each player's Core, used to space alerts out.
	/// </summary>
	private readonly Dictionary<int, double> _lastCoreHit = [];
	/// <summary>
	/// Last known Core centre per player. It is kept after the Core is gone, so elimination
	/// messages can still name where that player stood.
	/// </summary>
	private readonly Dictionary<int, V2> _coreCenters = [];

	/// <summary>
	/// Creates every HUD control in code. Most overlay pieces ignore the mouse so they don't
	/// swallow clicks meant for the battlefield, and children added later draw on top of earlier
	/// ones.
	/// </summary>
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Theme = Ui.BuildTheme();
		MouseFilter = MouseFilterEnum.Ignore;

		// Left: full battlefield
		var root = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		root.AddThemeConstantOverride("separation", 0);
		AddChild(root);

		BattleContainer = new SubViewportContainer
		{
			Stretch = true,
			SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Ignore
		};
		// The viewport owns its own 3D world and processes neither its own input nor GUI input;
		// the container around it also ignores the mouse.
		var bf = new SubViewport { OwnWorld3D = true, HandleInputLocally = false, GuiDisableInput = true, Msaa3D = Viewport.Msaa.Msaa2X };
		Battlefield = new BattlefieldView { Name = "Battlefield" };
		bf.AddChild(Battlefield);
		BattleContainer.AddChild(bf);
		root.AddChild(BattleContainer);

		Side = new SidePanel { SizeFlagsVertical = SizeFlags.ExpandFill };
		Side.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("262e36"), 0, 0, 10));
		root.AddChild(Side);

		// Overlay controls stacked over the BattleContainer area
		_battleOverlay = new Control { MouseFilter = MouseFilterEnum.Ignore };
		// The overlay is a sibling of the HBox root rather than a child of BattleContainer, so
		// _Process copies the battlefield rect onto it every frame.
		AddChild(_battleOverlay);

		// Full-rect layer over the battlefield, initialised in Init with the camera rig.
		_bars = new WorldOverlay2D();
		_bars.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_battleOverlay.AddChild(_bars);

		var col = new VBoxContainer
		{
			MouseFilter = MouseFilterEnum.Ignore,
			Alignment = BoxContainer.AlignmentMode.Begin
		};
		col.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
		col.GrowHorizontal = GrowDirection.Both;
		col.AddThemeConstantOverride("separation", 2);

		var topBar = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
		topBar.AddThemeStyleboxOverride("panel", Ui.Box(new Color(0.05f, 0.07f, 0.09f, 0.8f), new Color("2c3540"), 5, 1, 10));
		var topRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_timer = Ui.Label("00:00", 18, null, false);
		_status = Ui.Label("", 13, Palette.TextDim);
		_status.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		topRow.AddChild(_timer);
		topRow.AddChild(_status);
		topRow.AddChild(new VSeparator { MouseFilter = MouseFilterEnum.Ignore });
		_pause = Ui.Button("Pause", () => _session.TogglePause());
		_pause.CustomMinimumSize = new Vector2(64, 0);
		topRow.AddChild(_pause);
		_speedBox = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
		_slower = Ui.Button("−", () => _session.ChangeSpeed(-1));
		_speedBox.AddChild(_slower);
		_speed = Ui.Label("1×", 13);
		_speed.CustomMinimumSize = new Vector2(40, 0);
		_speed.HorizontalAlignment = HorizontalAlignment.Center;
		_speed.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		_speedBox.AddChild(_speed);
		_faster = Ui.Button("+", () => _session.ChangeSpeed(1));
		_speedBox.AddChild(_faster);
		topRow.AddChild(_speedBox);
		_ping = Ui.Label("", 12, Palette.TextDim);
		_ping.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		topRow.AddChild(_ping);
		_statsButton = Ui.Button("Stats", () => _stats.Toggle());
		topRow.AddChild(_statsButton);
		topRow.AddChild(Ui.Button("Menu", () => LeaveRequested?.Invoke()));
		topBar.AddChild(topRow);
		col.AddChild(topBar);

		_netPanel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ShrinkCenter, Visible = false };
		_netPanel.AddThemeStyleboxOverride("panel", Ui.Box(new Color(0.12f, 0.08f, 0.03f, 0.9f), new Color("ffb347"), 5, 1, 10));
		var netBox = new VBoxContainer();
		_netText = Ui.Label("", 14, new Color("ffd8a0"));
		_netText.HorizontalAlignment = HorizontalAlignment.Center;
		netBox.AddChild(_netText);
		var netBtns = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		_netResume = Ui.Button("Resume", () => _session.Net?.RequestPause(false));
		_netDrop = Ui.Button("Drop now", () => _session.Net?.DropWaiting());
		netBtns.AddChild(_netResume);
		netBtns.AddChild(_netDrop);
		netBox.AddChild(netBtns);
		_netPanel.AddChild(netBox);
		col.AddChild(_netPanel);

		// Lives with the top bar (below Pause): messages grow *down* without covering the
		// mission panel on the right.
		_toasts = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Begin };
		col.AddChild(_toasts);

		// The column holds the top bar, then the network panel, then toasts, all centred at the
		// top and growing both ways horizontally.
		_battleOverlay.AddChild(col);

		// Announcements that must land in the middle of the battlefield rather than under
		// the top bar: a phase change is exactly what the player is looking at the field for.
		_spawnNotice = Ui.Label("New Arcite Crystals", 26, Palette.Flux);
		_spawnNotice.MouseFilter = MouseFilterEnum.Ignore;
		_spawnNotice.HorizontalAlignment = HorizontalAlignment.Center;
		_spawnNotice.AddThemeConstantOverride("outline_size", 6);
		_spawnNotice.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.6f));
		_spawnNotice.SetAnchorsPreset(LayoutPreset.CenterTop);
		_spawnNotice.AnchorTop = 1f / 3f; // a third of the way down, just above centre
		_spawnNotice.AnchorBottom = 1f / 3f;
		_spawnNotice.GrowHorizontal = GrowDirection.Both;
		_spawnNotice.GrowVertical = GrowDirection.Both;
		_spawnNotice.Visible = false;
		_battleOverlay.AddChild(_spawnNotice);

		// Second-element notice. Two lines: what unlocked, then the perk —
		// a new unit name alone would read as "you can now build X", which isn't the deal.
		var el = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
		el.AddThemeConstantOverride("separation", 0);
		foreach (var (text, size, color) in new (string, int, Color)[] { ("Second element available", 38, ElementNoticeColor), ("Choose one for free in the Technology panel", 18, Palette.Text) })
		{
			var line = Ui.Label(text, size, color);
			line.MouseFilter = MouseFilterEnum.Ignore;
			line.HorizontalAlignment = HorizontalAlignment.Center;
			line.AddThemeConstantOverride("outline_size", 8);
			line.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.75f));
			el.AddChild(line);
		}
		el.SetAnchorsPreset(LayoutPreset.CenterTop);
		// Each centred notice uses CenterTop anchors with both anchors at the same fraction, so it
		// sits at that height and grows around it. Element 0.26, countdown 0.22, Core alert 0.30,
		// eliminated 0.40.
		el.AnchorTop = 0.26f;
		el.AnchorBottom = 0.26f;
		el.GrowHorizontal = GrowDirection.Both;
		el.GrowVertical = GrowDirection.Both;
		_elementNotice = el;
		_battleOverlay.AddChild(_elementNotice);

		// Home-base threat. The Core is the map's defining landmark, so being
		// hit reads off the battlefield, not the 26x40 px of screen it occupies.
		var alert = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
		alert.AddThemeConstantOverride("separation", 0);
		foreach (var (text, size, color) in new (string, int, Color)[] { ("Your Core is under attack!", 36, CoreAlertColor), ("Home: jump to your Core", 16, Palette.Text) })
		{
			var line = Ui.Label(text, size, color);
			line.MouseFilter = MouseFilterEnum.Ignore;
			line.HorizontalAlignment = HorizontalAlignment.Center;
			line.AddThemeConstantOverride("outline_size", 8);
			line.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
			alert.AddChild(line);
		}
		alert.SetAnchorsPreset(LayoutPreset.CenterTop);
		alert.AnchorTop = 0.30f;
		alert.AnchorBottom = 0.30f;
		alert.GrowHorizontal = GrowDirection.Both;
		alert.GrowVertical = GrowDirection.Both;
		_coreAlert = alert;
		_battleOverlay.AddChild(_coreAlert);

		_eliminated = Ui.Label("", 30);
		_eliminated.MouseFilter = MouseFilterEnum.Ignore;
		_eliminated.HorizontalAlignment = HorizontalAlignment.Center;
		_eliminated.AddThemeConstantOverride("outline_size", 8);
		_eliminated.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
		_eliminated.SetAnchorsPreset(LayoutPreset.CenterTop);
		_eliminated.AnchorTop = 0.40f;
		_eliminated.AnchorBottom = 0.40f;
		_eliminated.GrowHorizontal = GrowDirection.Both;
		_eliminated.GrowVertical = GrowDirection.Both;
		_eliminated.Visible = false;
		_battleOverlay.AddChild(_eliminated);

		// Start-of-match countdown. Nobody fights while this is on, so read it
		// as "look around, nothing is happening to you yet", not as a warning.
		var countdown = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
		// Negative separation pulls the large number up close to its title.
		countdown.AddThemeConstantOverride("separation", -6);
		_countdownTitle = Ui.Label("Match starts in", 22, Palette.Text);
		_countdownNumber = Ui.Label("", 84, Palette.Flux);
		foreach (var l in new[] { _countdownTitle, _countdownNumber })
		{
			l.MouseFilter = MouseFilterEnum.Ignore;
			l.HorizontalAlignment = HorizontalAlignment.Center;
			l.AddThemeConstantOverride("outline_size", 10);
			l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.75f));
			countdown.AddChild(l);
		}
		_countdownHint = Ui.Label("Look around the map — building opens when the countdown ends", 15, Palette.Text);
		_countdownHint.MouseFilter = MouseFilterEnum.Ignore;
		_countdownHint.HorizontalAlignment = HorizontalAlignment.Center;
		_countdownHint.AddThemeConstantOverride("outline_size", 6);
		_countdownHint.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.75f));
		countdown.AddChild(_countdownHint);
		countdown.SetAnchorsPreset(LayoutPreset.CenterTop);
		countdown.AnchorTop = 0.22f;
		countdown.AnchorBottom = 0.22f;
		countdown.GrowHorizontal = GrowDirection.Both;
		countdown.GrowVertical = GrowDirection.Both;
		_countdown = countdown;
		_battleOverlay.AddChild(_countdown);

		_banner = Ui.Label("", 44);
		_banner.HorizontalAlignment = HorizontalAlignment.Center;
		_banner.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
		_banner.GrowHorizontal = GrowDirection.Both; _banner.GrowVertical = GrowDirection.Both;
		_banner.AddThemeConstantOverride("outline_size", 8);
		_banner.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
		_banner.Visible = false;
		_battleOverlay.AddChild(_banner);
		_bannerTeam = new VBoxContainer { Visible = false, Alignment = BoxContainer.AlignmentMode.Begin, MouseFilter = MouseFilterEnum.Ignore };
		_bannerTeam.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
		// Team roster starts 34 px below the centre banner and grows downward only.
		_bannerTeam.OffsetTop = 34f;
		_bannerTeam.GrowHorizontal = GrowDirection.Both;
		_bannerTeam.GrowVertical = GrowDirection.End;
		_battleOverlay.AddChild(_bannerTeam);

		_stats = new StatsPanel();
		_battleOverlay.AddChild(_stats);

		// Bottom-left, above the help line.
		_chat = new ChatBox
		{
			AnchorLeft = 0f, AnchorRight = 0f, AnchorTop = 1f, AnchorBottom = 1f,
			OffsetLeft = 10f, OffsetBottom = -30f,
			GrowVertical = GrowDirection.Begin,
		};
		_battleOverlay.AddChild(_chat);

		_help = Ui.Label(HelpHotSeat, 11, new Color(Palette.TextDim, 0.8f));
		_help.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomLeft);
		_help.Position = new Vector2(10, -22); // stay clear of the chat pill above
		_help.GrowVertical = GrowDirection.Begin;
		_battleOverlay.AddChild(_help);

		_mission = new ScenarioPanel { Visible = false };
		_mission.MissionRequested += id => MissionRequested?.Invoke(id);
		_mission.MenuRequested += () => LeaveRequested?.Invoke();

		_comms = new CampaignComms();
		_battleOverlay.AddChild(_comms);
		_comms.HelpRequested += () =>
		{
			Side.ShowMissionHelp(true);
			_mission.RequestHint();
		};
		var cardHost = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		cardHost.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_card = new MissionCard();
		cardHost.AddChild(_card);
		_battleOverlay.AddChild(cardHost);
		_card.MissionRequested += id => MissionRequested?.Invoke(id);
		_card.CampaignRequested += () => CampaignRequested?.Invoke();
		_card.CampaignSectionRequested += section => CampaignSectionRequested?.Invoke(section);
		// Moved after the card host so the comms layer draws above the mission card as well.
		_battleOverlay.MoveChild(_comms, _battleOverlay.GetChildCount() - 1); // on top of everything

		_cursorTip = Ui.Label("", 13);
		_cursorTip.AddThemeConstantOverride("outline_size", 5);
		_cursorTip.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.95f));
		// Added last to the HUD itself, so it draws above the side panel too.
		AddChild(_cursorTip); // full-rect root, on top of battle view and overlay alike
	}

	/// <summary>
	/// The session's world, data and camera rig are only available here, so sub-panels are
	/// initialised now rather than in _Ready. _mission is initialised before Side attaches it as
	/// mission help.
	/// </summary>
	public void Init(GameSession session, PlayerController pc)
	{
		_session = session;
		_mission.Init(session, pc, Battlefield.Rig);
		_card.Init(session);
		_pc = pc;
		Side.Init(session, pc, Battlefield.Rig);
		Side.AttachMissionHelp(_mission);
		_comms.Init(session, Battlefield.Rig, pc);
		Side.Notice += m => Toast(m, Palette.Invalid);
		_bars.Init(session, pc, Battlefield.Rig);
		_stats.Init(session);
		_chat.Init(session);
		// One Escape closes whatever of ours is on screen before cancelling the build mode.
		pc.EscapeFirst = () =>
		{
			// Returning true tells the controller the Escape was used up. The comms log takes
			// priority, then an open stats panel; false lets the controller cancel build mode.
			if (_comms.CloseLog()) return true;
			if (!_stats.Visible) return false;
			_stats.Close();
			return true;
		};
		// …and with nothing ours open, toggles the stats panel rather than bailing out.
		pc.EscapeIdle += _stats.Toggle;
		session.EventsReceived += OnEvents;
		// Any controller feedback is shown at the cursor for 1.6 wall-clock seconds in the invalid
		// colour. UpdateCursorTip gives this flash priority over placement text.
		pc.Feedback += (msg, ok) => { _tipFlash = msg; _tipFlashUntil = Time.GetTicksMsec() / 1000.0 + 1.6; };
	}

	/// <summary>
	/// Called when a new match begins. It hides banners, closes panels and forgets everything
	/// tracked from the previous match.
	/// </summary>
	public void OnMatchStarted()
	{
		Side.OnMatchStarted();
		_banner.Visible = false; _bannerTeam.Visible = false;
		foreach (var c in _bannerTeam.GetChildren()) c.QueueFree();
		_stats.Close();
		// Setting timestamps back to NegativeInfinity hides every timed notice on the next frame.
		_spawnNoticeAt = double.NegativeInfinity;
		_elementNoticeAt = _coreAlertAt = _eliminatedAt = double.NegativeInfinity;
		_chat.Clear();
		// Without this, Core HP from the last match would be compared with the new Cores and could
		// raise a false alert.
		_coreHp.Clear(); _lastCoreHit.Clear(); _coreCenters.Clear();
		Side.Minimap.CoreHitAt = double.NegativeInfinity;
		Side.Minimap.ClearSpawnMarks();

		// Toast labels are freed here and the list is cleared, so _Process never touches freed
		// labels.
		foreach (var (label, _) in _toastItems) label.QueueFree();
		_toastItems.Clear();
	}

	public override void _Process(double delta)
	{
		// Fixed columns would crowd the map below ~900 px; the floor keeps the history rows legible.
		float sideWidth = Mathf.Clamp(Size.X * 0.29f, 330f, 470f);
		// Side panel takes 29% of the width, clamped. Example: 1280 px gives 371.2; 1000 px gives
		// 290, raised to 330; 1920 px gives 556.8, capped at 470.
		Side.CustomMinimumSize = new Vector2(sideWidth, 0);
		// The overlay mirrors the battlefield's screen rect, for half-frames and rounding alike.
		var bfRect = BattleContainer.GetGlobalRect();
		// Layout runs even before Init; everything after the HasMatch check needs a live match.
		_battleOverlay.Position = bfRect.Position;
		_battleOverlay.Size = bfRect.Size;
		if (_session?.HasMatch != true) return;

		var w = _session.World;
		int t = (int)w.Time;
		// Whole seconds as mm:ss, for example 125 s becomes 02:05.
		_timer.Text = $"{t / 60:00}:{t % 60:00}";
		var lp = _session.LocalPlayer;
		_status.Text = "  ·  " + lp.Name + (_session.IsPaused ? "  ·  PAUSED" : "");
		_status.AddThemeColorOverride("font_color", Palette.Player(lp.ColorIndex).Lightened(0.2f));

		float spd = _session.Speed;
		_speed.Text = $"{spd:0.##}×";
		// Any speed other than 1× is tinted so a changed speed stands out.
		_speed.AddThemeColorOverride("font_color", spd == 1f ? Palette.Text : new Color("ffb347"));
		_pause.Text = _session.IsPaused ? "Resume" : "Pause";
		// A held presentation pause (tutorial prompt) may not be switched off by the player.
		_pause.Disabled = _session.PresentationPaused;
		_statsButton.Disabled = _session.PresentationPaused;
		// The pause button is tinted while paused. UpdateNetPanel runs later in this frame and may
		// override Disabled again.
		if (_session.IsPaused)
			_pause.AddThemeColorOverride("font_color", new Color("ffb347"));
		else _pause.RemoveThemeColorOverride("font_color");

		bool net = _session.IsNetworked;
		// Networked sessions cannot change speed here, so the buttons are hidden. The label still
		// shows if the speed is not 1×.
		_speedBox.Visible = !net || spd != 1f;
		_slower.Visible = _faster.Visible = !net;
		// Ping is only shown when this session is a networked client.
		_ping.Visible = net && _session.Mode == GameSession.SessionMode.Client;
		if (_ping.Visible)
			_ping.Text = $"{_session.Net.PingMs} ms";

		_help.Text = _session.Scenario is not null
			? "Left-click: build/select · Right-click: cancel · P: pause · Home: Core · Mouse wheel: zoom"
			: (net ? HelpNetworked : HelpHotSeat);

		UpdateNetPanel();

		// Toast expiry.
		double now = Time.GetTicksMsec() / 1000.0;
		// Walks backwards so RemoveAt does not skip the next entry. Toasts fade out over their
		// last half second; at 0.2 s left the alpha is 0.4.
		for (int i = _toastItems.Count - 1; i >= 0; i--)
		{
			var (label, expiresAt) = _toastItems[i];
			double timeLeft = expiresAt - now;
			if (timeLeft <= 0)
			{
				label.QueueFree();
				_toastItems.RemoveAt(i);
			}
			else if (timeLeft < 0.5)
				label.Modulate = new Color(1, 1, 1, (float)(timeLeft / 0.5));
		}

		UpdateCursorTip(now);
		UpdateSpawnNotice(now);
		UpdateElementNotice(now);
		UpdateCoreAlert(w, now);
		UpdateCountdown(w, now);
	}

	/// <summary>Core watching: raises the alert when the local player's own Core is hit,
	/// and fades the alert and the elimination notice.</summary>
	private void UpdateCoreAlert(World world, double now)
	{
		// Scans every player each frame, recording Core centre and HP for all of them, but only
		// the local player's own Core can raise the alert.
		foreach (var p in world.Players)
		{
			var core = world.GetStructure(p.CoreId);
			if (core is null) continue;
			_coreCenters[p.Id] = core.Center;
			// On first sight, previous HP defaults to current HP, so a Core is never counted as
			// hit the frame it first appears.
			double prev = _coreHp.TryGetValue(p.Id, out double h) ? h : core.Hp;
			_coreHp[p.Id] = core.Hp;
			// Skipped when spectating, for other players' Cores, or when HP did not drop by more
			// than 1e-6.
			if (_session.Spectating || p.Id != _session.LocalPlayerId || core.Hp >= prev - 1e-6) continue;
			// Every trickle tick of a raid would otherwise re-arm this and the alert would
			// never leave the screen, even with nobody watching the Core.
			if (!_lastCoreHit.TryGetValue(p.Id, out double last) || world.Time - last >= CoreAlertRearmSeconds)
			{
				// Hits keep refreshing the last-hit time, so a new alert needs 45 world seconds
				// with no hits. Example: hits at 10, 30 and 60 alert only at 10.
				_coreAlertAt = now;
				CoreAlertRaised?.Invoke();
			}
			// The minimap hit marker is refreshed on every hit, even when the big alert is held
			// back.
			_lastCoreHit[p.Id] = world.Time;
			Side.Minimap.CoreHitAt = now;
		}

		// Visible for the hold plus fade window (1.8 + 2.2 = 4 s by default), measured in
		// wall-clock time, so it still fades while the game is paused.
		double age = now - _coreAlertAt;
		_coreAlert.Visible = age >= 0 && age < CoreAlertHold + CoreAlertFade;
		if (_coreAlert.Visible)
		{
			// fade × (2 − fade) eases out: full during the hold, then dropping slowly at first. At
			// fade 0.5 the factor is 0.75.
			float fade = age <= CoreAlertHold ? 1f : 1f - (float)((age - CoreAlertHold) / CoreAlertFade);
			// During the hold the alpha pulses between 0.7 and 1.0; afterwards the pulse is fixed
			// at 1.
			float pulse = age <= CoreAlertHold ? 0.85f + 0.15f * Mathf.Cos((float)age * 8f) : 1f;
			_coreAlert.Modulate = new Color(1, 1, 1, pulse * fade * (2f - fade));
		}

		// Same hold-then-ease-out fade for the elimination notice, stamped by ShowEliminated.
		double eliminatedAge = now - _eliminatedAt;
		_eliminated.Visible = eliminatedAge >= 0 && eliminatedAge < EliminatedHold + EliminatedFade;
		if (_eliminated.Visible)
		{
			float fade = eliminatedAge <= EliminatedHold ? 1f : 1f - (float)((eliminatedAge - EliminatedHold) / EliminatedFade);
			_eliminated.Modulate = new Color(1, 1, 1, fade * (2f - fade));
		}
	}

	private void ShowEliminated(World w, Player p)
	{
		// Adds the compass zone of the player's last known Core when one was recorded, and
		// otherwise adds nothing.
		string where = _coreCenters.TryGetValue(p.Id, out var c) ? " (" + Compass(c, w.Map.Width, w.Map.Height) + ")" : "";
		_eliminated.Text = p.Id == _session.LocalPlayerId && !_session.Spectating
			? "You have been eliminated" : p.Name + where + " eliminated";
		_eliminated.AddThemeColorOverride("font_color", Palette.Player(p.ColorIndex).Lightened(0.15f));
		_eliminatedAt = Time.GetTicksMsec() / 1000.0;
	}

	/// <summary>"West team"/"East team"-style name for a team, from where its players' Cores stand.</summary>
	private string TeamName(World w, List<Player> team)
	{
		// Maps each player's Core zone to West, East or empty ("north-west" counts as West,
		// "centre" as empty). The name is used only when every player lands in the same non-empty
		// side. Example: cores north-west and south-west give "West team"; mixed or unknown sides
		// fall back to the 1-based team number.
		var zones = team.Select(p => _coreCenters.TryGetValue(p.Id, out var c) ? Compass(c, w.Map.Width, w.Map.Height) : "")
			.Select(s => s.Contains("west") ? "West" : s.Contains("east") ? "East" : "").Distinct().ToList();
		return zones.Count == 1 && zones[0].Length > 0 ? zones[0] + " team" : $"Team {team[0].Team + 1}";
	}

	/// <summary>
	/// Replaces any previous roster with one coloured line per winning player, marking those
	/// already eliminated.
	/// </summary>
	private void ShowWinningTeam(List<Player> team)
	{
		foreach (var c in _bannerTeam.GetChildren()) c.QueueFree();
		foreach (var p in team)
		{
			var line = Ui.Label(p.Eliminated ? p.Name + "  (eliminated)" : p.Name, 22, Palette.Player(p.ColorIndex));
			line.HorizontalAlignment = HorizontalAlignment.Center;
			line.AddThemeConstantOverride("outline_size", 6);
			line.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
			_bannerTeam.AddChild(line);
		}
		_bannerTeam.Visible = true;
	}

	/// <summary>Compass zone of a point relative to the map centre (shared by comms, elimination).</summary>
	public static string Compass(V2 p, int width, int height)
	{
		// Offsets from the map centre. Within 12% of width and of height in both axes counts as
		// centre.
		double dx = p.X - width * 0.5, dy = p.Y - height * 0.5;
		if (Math.Abs(dx) < width * 0.12 && Math.Abs(dy) < height * 0.12) return "centre";
		string[] names = ["east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east"];
		// The angle is snapped to the nearest 45°, with dy negated so smaller Y counts as north.
		// Example on a 100×100 map: (90,50) gives angle 0, "east"; (10,10) gives 3π/4, index 3,
		// "north-west".
		int i = (int)Math.Round(Math.Atan2(-dy, dx) / (Math.PI / 4));
		// Wraps negative indices. An angle of −π rounds to −4, which maps to 4, "west".
		return names[(i % 8 + 8) % 8];
	}

	private void UpdateCountdown(World world, double now)
	{
		bool counting = !world.Started;
		// Stamps the start only on the frame the countdown flips off, so "Go!" is shown once per
		// match.
		if (_wasCountingDown && !counting) _goAt = now; // "Go!" lingers briefly once ended
		_wasCountingDown = counting;

		double goAge = now - _goAt;
		if (counting)
		{
			_countdown.Visible = true;
			_countdown.Modulate = Colors.White;
			_countdownTitle.Visible = true;
			// Rounded up so the display never reads 0 while time remains; 2.3 s shows "3".
			_countdownNumber.Text = Math.Ceiling(world.Countdown).ToString("0");
			_countdownHint.Visible = true;
		}
		else if (goAge < 1.2)
		{
			_countdown.Visible = true;
			// No 3-2-1 reads as a match that started without the player; "Go!" small flash then fade.
			_countdownTitle.Visible = false;
			_countdownHint.Visible = false;
			_countdownNumber.Text = "Go!";
			// "Go!" stays opaque for 0.6 s, then fades linearly to 0 by 1.2 s; at 0.9 s the alpha
			// is 0.5.
			_countdown.Modulate = new Color(1, 1, 1, (float)Math.Clamp((1.2 - goAge) / 0.6, 0, 1));
		}
		else _countdown.Visible = false;
	}

	private void UpdateElementNotice(double now)
	{
		double age = now - _elementNoticeAt;
		_elementNotice.Visible = age >= 0 && age < ElementNoticeHold + ElementNoticeFade;
		if (!_elementNotice.Visible) return;
		// Same hold-then-ease-out as the other notices, with a softer pulse between 0.8 and 1.0
		// and overall alpha capped at 0.95.
		float fade = age <= ElementNoticeHold ? 1f : 1f - (float)((age - ElementNoticeHold) / ElementNoticeFade);
		float pulse = age <= ElementNoticeHold ? 0.9f + 0.1f * Mathf.Cos((float)age * 5f) : 1f;
		_elementNotice.Modulate = new Color(1, 1, 1, 0.95f * pulse * fade * (2f - fade));
	}

	/// <summary>
	/// Restarts the notice from the beginning if it is already showing.
	/// </summary>
	public void ShowElementNotice()
	{
		// A scenario whose roster was fixed by the author must not announce one it denied.
		if (_session.Scenario is { Definition.AllowTechnology: false }) return;
		_elementNoticeAt = Time.GetTicksMsec() / 1000.0;
	}

	/// <summary>
	/// With the defaults the notice lasts 3.8 s. At age 2.1 the fade is 0.5, the ease gives 0.75,
	/// and the alpha is 0.6 × 0.75 = 0.45.
	/// </summary>
	private void UpdateSpawnNotice(double now)
	{
		double age = now - _spawnNoticeAt;
		double total = SpawnNoticeHold + SpawnNoticeFade;
		_spawnNotice.Visible = age >= 0 && age < total;
		if (!_spawnNotice.Visible) return;
		// A held plateau, then a quadratic ease-out. Always in [0,1].
		float fade = age <= SpawnNoticeHold ? 1f : 1f - (float)((age - SpawnNoticeHold) / SpawnNoticeFade);
		_spawnNotice.Modulate = new Color(1, 1, 1, SpawnNoticeAlpha * fade * (2f - fade));
	}

	/// <summary>The match menu's Statistics button.</summary>
	public void ShowStats() { _stats.Open(); }

	/// <summary>
	/// Called once per event batch from OnEvents, however many crystals spawned in it.
	/// </summary>
	public void ShowSpawnNotice() { _spawnNoticeAt = Time.GetTicksMsec() / 1000.0; }

	/// <summary>
	/// Shows the network pause state only while the networked status reports a pause; otherwise it
	/// hides the panel and restores the pause button rule from _Process.
	/// </summary>
	private void UpdateNetPanel()
	{
		var net = _session.Net;
		// Also covers non-networked sessions, where Net is null.
		if (net is not { Status.Paused: true })
		{
			_netPanel.Visible = false;
			_pause.Disabled = _session.PresentationPaused;
			return;
		}

		var s = net.Status;
		var w = _session.World;
		var lines = new List<string>();
		foreach (var (id, remaining) in s.Waiting)
			lines.Add($"Waiting for {w.PlayerById(id).Name} to reconnect · dropped in {Math.Ceiling(remaining):0}s");
		if (s.PausedBy >= 0)
			lines.Add("Paused by " + w.PlayerById(s.PausedBy).Name
				+ (s.ResumeIn > 0 ? $" · can resume in {Math.Ceiling(s.ResumeIn):0}s" : ""));
		int me = _session.LocalPlayerId;
		// Bounds-checked because the local id may fall outside the per-player pause counts.
		if (me < s.PausesLeft.Length)
			lines.Add($"You have {s.PausesLeft[me]} pause{(s.PausesLeft[me] == 1 ? "" : "s")} left");
		_netText.Text = string.Join("\n", lines);

		_netResume.Visible = s.PausedBy >= 0;
		// Resume stays disabled during the resume cooldown and while anyone is still reconnecting.
		_netResume.Disabled = s.ResumeIn > 0 || s.Waiting.Count > 0;
		// Dropping waiting players is offered only to the leader.
		_netDrop.Visible = s.Waiting.Count > 0 && net.IsLeader;
		// The top Pause button can only resume a player-requested pause once its cooldown is over;
		// a pause held only for reconnection cannot be resumed from here.
		_pause.Disabled = _session.PresentationPaused || s.PausedBy < 0 || s.ResumeIn > 0;
		_netPanel.Visible = true;
	}

	// ---- Errors at the cursor ----

	private void UpdateCursorTip(double now)
	{
		// The controller's debug mouse position, when set, replaces the real cursor.
		var m = _pc.DebugMouse ?? GetViewport().GetMousePosition();
		string text = "";
		Color color = Palette.Text;

		// Priority order: a recent feedback flash, then placement validation while placing inside
		// the battlefield, otherwise no text at all, which hides the tip.
		if (now < _tipFlashUntil)
		{
			text = _tipFlash;
			color = Palette.Invalid;
		}
		else if (_pc.CurrentMode == PlayerController.Mode.Placing && _pc.MouseInBattlefield is not null)
		{
			// Valid placements show cost, build time and a rotate hint. Invalid ones show the
			// primary error plus how many more there are.
			var r = _pc.Validation;
			if (r is not null && _pc.PlacingUnitId is string pid)
			{
				var def = _session.Data.Units[pid];
				if (r.Ok)
				{
					text = $"{def.Name}  ◆{r.Cost:0}  ·  builds in {r.BuildTime:0.0}s" + (def.Rotatable ? "  ·  RMB rotate" : "");
					color = Palette.Valid;
				}
				else
				{
					text = r.PrimaryMessage;
					if (r.Errors.Count > 1) text += $"  (+{r.Errors.Count - 1} more)";
					color = Palette.Invalid;
				}
				// Unreachable says why; a working bloc teaches its own radius by example.
				if (r.Influence is not null && def.Requires.Count > 0
					&& r.Primary != PlaceError.MissingInfluence)
					text += "\nInfluence: " + r.Influence.CoveringText();
				// The crystal line only appears when the ghost tile is exactly the node's own
				// tile, not merely a tile the lookup maps to the node.
				if (def.Role == InfraRole.Nodejack && _pc.GhostTile is { } g
					&& _session.World.NodeAtTile(g.X, g.Y) is { } node && node.X == g.X && node.Y == g.Y)
				{
					var eco = _session.Data.Balance.Economy;
					// Drain time is pulses left × pulse length. Example: 600 left at 5 per pulse
					// and 2 s pulses gives 120 pulses, 240 s, 4.0 min. The 1e-6 floor avoids
					// dividing by a zero yield.
					double mins = node.Amount / Math.Max(1e-6, eco.NodejackYieldPerPulse) * eco.PulseSeconds / 60.0;
					text += $"\nArcite Crystal: ◆{Math.Ceiling(node.Amount):0} of {node.Initial:0} left  ·  drained in {mins:0.0} min";
				}
			}
		}

		_cursorTip.Text = text;
		_cursorTip.AddThemeColorOverride("font_color", color);
		_cursorTip.Visible = text.Length > 0;

		// where the cursor is, nudged down-right, flipped if it would run off screen
		var pos = m + new Vector2(18, 20);
		// The tip sits 18,20 px down-right of the cursor. If it would pass the HUD's right or
		// bottom edge, it flips to the left of or above the cursor with a 10 px gap.
		var ms = _cursorTip.GetMinimumSize();
		if (pos.X + ms.X > Size.X) pos.X = m.X - ms.X - 10;
		if (pos.Y + ms.Y > Size.Y) pos.Y = m.Y - ms.Y - 10;
		_cursorTip.Position = pos;
		// Size is reset to the minimum every frame so the label shrinks when its text gets
		// shorter.
		_cursorTip.Size = ms;
	}

	/// <summary>
	/// Turns a batch of simulation events into HUD feedback; it runs whenever the session raises
	/// EventsReceived.
	/// </summary>
	private void OnEvents(IReadOnlyList<SimEvent> events)
	{
		var w = _session.World;
		// Node spawns are collected so a batch with several spawns shows one notice.
		bool spawned = false;
		foreach (var e in events)
		{
			switch (e)
			{
				case NodeSpawnedEvent spawn:
					spawned = true;
					Side.Minimap.MarkSpawn(spawn.NodeId);
					break;
				case SecondElementOpenedEvent:
					ShowElementNotice();
					break;
				// Only the local player's command results are shown. Failures get a red toast;
				// successes starting with "Building" are dropped.
				case CommandResultEvent result when result.PlayerId == _session.LocalPlayerId:
					if (!result.Ok) Toast(result.Message, Palette.Invalid);
					else if (result.Message.StartsWith("Building")) break; // the sidebar already says "Building…"
					else Toast(result.Message, Palette.Text);
					break;
				// Every elimination gets a toast and a system chat line with player id −1. The
				// centre notice is skipped when the same batch ends the game.
				case PlayerEliminatedEvent pe:
					var eliminated = w.PlayerById(pe.PlayerId);
					string where = _coreCenters.TryGetValue(eliminated.Id, out var c)
						? " (" + Compass(c, w.Map.Width, w.Map.Height) + ")" : "";
					Toast(eliminated.Name + where + " has been eliminated!", Palette.Player(eliminated.ColorIndex));
					_session.AddChat(new ChatLine(-1, false, w.Time, eliminated.Name + where + " has been eliminated"));
					if (events.Any(x => x is GameOverEvent)) break; // the winner is announced instead
					ShowEliminated(w, eliminated);
					break;
				// Scenarios hide the banner here. Skirmishes show DRAW for a negative winning
				// team, the player's name in their colour for a single winner, or a team name with
				// a roster.
				case GameOverEvent go:
					if (_session.Scenario is not null) _banner.Visible = false;
					else
					{
						_banner.Visible = true;
						if (go.WinningTeam < 0) _banner.Text = "DRAW";
						else
						{
							var winners = w.Players.Where(p => p.Team == go.WinningTeam).ToList();
							var winner = winners[0];
							_banner.Text = winners.Count == 1 ? winner.Name.ToUpperInvariant() + " WINS" : TeamName(w, winners).ToUpperInvariant() + " WINS";
							_banner.AddThemeColorOverride("font_color", winners.Count == 1 ? Palette.Player(winner.ColorIndex) : Colors.White);
							// The roster is only built for teams, so TeamName's first-player
							// fallback always has a player to read.
							if (winners.Count > 1) ShowWinningTeam(winners);
						}
					}
					break;
			}
		}
		// Shown after the loop so the notice starts once per batch.
		if (spawned) ShowSpawnNotice();
	}

	/// <summary>
	/// Adds a 3-second message under the top bar; _Process fades and removes it.
	/// </summary>
	public void Toast(string text, Color color)
	{
		var l = Ui.Label(text, 13, color);
		l.HorizontalAlignment = HorizontalAlignment.Center;
		l.AddThemeConstantOverride("outline_size", 5);
		l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
		_toasts.AddChild(l);
		_toastItems.Add((l, Time.GetTicksMsec() / 1000.0 + 3.0));
		// At most four toasts are kept; adding a fifth frees the oldest at once.
		while (_toastItems.Count > 4)
		{
			_toastItems[0].Label.QueueFree();
			_toastItems.RemoveAt(0);
		}
	}
}
