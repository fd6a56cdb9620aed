/*
 * Builds the main menu in code when the node enters the tree and turns each button press into an
 * event carrying what that mode needs: a player name, a port, an address, or computer-player specs
 * of the form "utility:personality:difficulty[:elements]". Personality and difficulty names come
 * from the AI catalogue loaded in _Ready. The vs-computer row and both watch Pickers index into
 * those same arrays, so the arrays must be filled before any Picker is built. Load restores
 * earlier choices from the settings file as the last step of _Ready. Save writes them back before
 * the campaign, computer, watch, host and join events fire.
 */
using System;
using System.Linq;
using Godot;
using Seldera.Sim.Ai;
using Seldera.Sim.Net;

namespace Seldera.Client;

/// <summary>The front door: name, single game, network game.</summary>
public partial class MainMenu : Control
{
	public event Action? HotSeatRequested;
	public event Action? CampaignRequested;
	/// <summary>One game against the computer, with its spec.</summary>
	public event Action<string>? VsComputerRequested;
	/// <summary>A game the computer plays against itself: (player 1's spec, player 2's spec).</summary>
	public event Action<string, string>? WatchRequested;
	public event Action? MapLabRequested;
	/// <summary>
	/// Host: (player name, port from the spin box).
	/// </summary>
	public event Action<string, int>? HostRequested;
	/// <summary>
	/// Join: (player name, address with any ":port" removed, port).
	/// </summary>
	public event Action<string, string, int>? JoinRequested;

	/// <summary>The two "Watch" rows, each with its own computer dials.</summary>
	private readonly Picker[] _watch = new Picker[2];

	private const string SettingsPath = "user://settings.cfg";
	private LineEdit _name = null!;
	private SpinBox _hostPort = null!;
	private LineEdit _address = null!;
	private Label _message = null!;
	private Button _join = null!;
	private OptionButton _personality = null!;
	private OptionButton _difficulty = null!;
	private OptionButton _elements = null!;
	/// <summary>
	/// Index 0 is treated as "no extra elements" when specs are built, but Save still stores its
	/// string so Load can reselect it.
	/// </summary>
	private readonly string[] _elementChoices = Agents.ElementChoices().ToArray();
	/// <summary>
	/// Empty until _Ready fills them from the AI catalogue; Picker constructors and every Spec read
	/// these arrays by option index.
	/// </summary>
	private string[] _personalities = Array.Empty<string>();
	private string[] _difficulties = Array.Empty<string>();
	private Label _campaignProgress = null!;
	private SettingsScreen _settings = null!;
	private CustomAiScreen _customAi = null!;

	/// <summary>
	/// Trims the name field and falls back to "Player" when nothing is left, e.g. "  Rook  " gives
	/// "Rook" and "   " gives "Player".
	/// </summary>
	public string PlayerName => _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "Player";

	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Theme = Ui.BuildTheme();

		var bg = new ColorRect { Color = new Color("0b0f13") };
		bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(bg);

		var center = new CenterContainer();
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(center);

		// Width is fixed at a minimum of 440; the height follows the content.
		var panel = new PanelContainer { CustomMinimumSize = new Vector2(440, 0) };
		panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("2c3540"), 8, 1, 22));
		center.AddChild(panel);

		var v = new VBoxContainer();
		v.AddThemeConstantOverride("separation", 10);
		panel.AddChild(v);

		// Brand: the title with the studio logo beside it.
		var title = new HBoxContainer();
		title.AddChild(new TextureRect
		{
			Texture = Branding.Load("res://assets/branding/ats_logo.png"),
			ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(56, 56),
			TooltipText = "DrariDor",
			MouseFilter = Control.MouseFilterEnum.Pass,
		});
		var titleText = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
		titleText.AddThemeConstantOverride("separation", 0);
		var heading = Ui.Label("ARCFRONT", 30, Palette.Flux);
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		titleText.AddChild(heading);
		var subtitle = Ui.Label("working title", 12, Palette.TextDim);
		subtitle.HorizontalAlignment = HorizontalAlignment.Center;
		titleText.AddChild(subtitle);
		title.AddChild(titleText);
		// An empty spacer as wide as the logo balances the row so the title text stays centred.
		title.AddChild(new Control { CustomMinimumSize = new Vector2(56, 0) });
		v.AddChild(title);

		var nameRow = new HBoxContainer();
		nameRow.AddChild(Field("Your name"));
		_name = new LineEdit { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, PlaceholderText = "Player", MaxLength = 20 };
		nameRow.AddChild(_name);
		v.AddChild(nameRow);

		v.AddChild(Ui.Header("Campaign"));
		var campaignRow = new HBoxContainer();
		// Saving first means the chosen name and dials persist even if the next screen never
		// returns here.
		var campaignButton = Ui.Button("Campaign", () => { Save(); CampaignRequested?.Invoke(); }, 15);
		campaignButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		campaignButton.TooltipText = "Tutorials and missions. The tutorials are optional.";
		campaignRow.AddChild(campaignButton);
		_campaignProgress = Ui.Label("", 12, Palette.TextDim);
		_campaignProgress.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		campaignRow.AddChild(_campaignProgress);
		v.AddChild(campaignRow);

		v.AddChild(Ui.Header("Play against the computer"));
		// The option items are added in the order of these key arrays, so an option's Selected
		// index is also its index into _personalities or _difficulties.
		var ai = DataLoader.LoadAi().Utility;
		_personalities = ai.Personalities.Keys.ToArray();
		_difficulties = ai.Difficulties.Keys.ToArray();
		var computerRow = new HBoxContainer();
		var vsButton = Ui.Button("Play vs computer", () => { Save(); VsComputerRequested?.Invoke(ComputerSpec); }, 15);
		vsButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		computerRow.AddChild(vsButton);
		_personality = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "How the computer plays" };
		foreach (var p in _personalities) _personality.AddItem(p);
		computerRow.AddChild(_personality);
		_difficulty = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "How well it plays" };
		for (var i = 0; i < _difficulties.Length; i++) _difficulty.AddItem(DifficultyLabel(i));
		// Preselects "advanced" if the catalogue has it; otherwise IndexOf returns -1 and Math.Max
		// falls back to the first entry.
		_difficulty.Select(Math.Max(0, Array.IndexOf(_difficulties, "advanced")));
		computerRow.AddChild(_difficulty);
		_elements = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "Which elements the computer takes (a single element never adds a second)" };
		foreach (var e in _elementChoices) _elements.AddItem(Agents.ElementChoiceLabel(e));
		computerRow.AddChild(_elements);
		v.AddChild(computerRow);

		v.AddChild(Ui.Header("Watch the computer play itself"));
		var watchRow = new HBoxContainer();
		// Specs are read when the button is pressed, so they reflect whatever the two rows show at
		// that moment.
		var watchButton = Ui.Button("Watch", () => { Save(); WatchRequested?.Invoke(_watch[0].Spec, _watch[1].Spec); }, 15);
		watchButton.TooltipText = "Computer vs computer: look around, select units, switch whose panel is shown (Tab) and change speed (- / +), but not play";
		watchButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		watchRow.AddChild(watchButton);
		// The Picker adds its three option buttons after the Watch button. It must be built after
		// _personalities and _difficulties are filled above.
		_watch[0] = new Picker(watchRow, this);
		v.AddChild(watchRow);
		var vsRow = new HBoxContainer();
		var vsLabel = Ui.Label("against", 13, Palette.TextDim);
		vsLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		vsLabel.HorizontalAlignment = HorizontalAlignment.Right;
		vsRow.AddChild(vsLabel);
		_watch[1] = new Picker(vsRow, this);
		v.AddChild(vsRow);

		v.AddChild(Ui.Header("Play on this computer"));
		var singleRow = new HBoxContainer();
		// Hot-seat and Map Lab fire their events without calling Save.
		var solo = Ui.Button("Hot-seat 1v1", () => HotSeatRequested?.Invoke(), 15);
		solo.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		singleRow.AddChild(solo);
		var lab = Ui.Button("Map Lab", () => MapLabRequested?.Invoke(), 15);
		lab.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		singleRow.AddChild(lab);
		v.AddChild(singleRow);

		v.AddChild(Ui.Header("Multiplayer"));
		var hostRow = new HBoxContainer();
		// The spin box clamps to 1024–65535, so the int cast always yields a port in that range.
		var host = Ui.Button("Host game", () => { Save(); HostRequested?.Invoke(PlayerName, (int)_hostPort.Value); }, 15);
		host.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		hostRow.AddChild(host);
		hostRow.AddChild(Field("Port"));
		_hostPort = new SpinBox { MinValue = 1024, MaxValue = 65535, Value = NetProtocol.DefaultPort, CustomMinimumSize = new Vector2(110, 0) };
		hostRow.AddChild(_hostPort);
		v.AddChild(hostRow);

		var joinRow = new HBoxContainer();
		_join = Ui.Button("Join game", Join, 15);
		_join.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		joinRow.AddChild(_join);
		_address = new LineEdit { PlaceholderText = "address[:port]", CustomMinimumSize = new Vector2(200, 0), Text = "127.0.0.1" };
		// Pressing Enter in the address field joins, just like the button.
		_address.TextSubmitted += _ => Join();
		joinRow.AddChild(_address);
		v.AddChild(joinRow);

		// Starts in the error colour; ShowWith switches it to dim text for plain notices.
		_message = Ui.Label("", 13, Palette.Invalid, wrap: true);
		v.AddChild(_message);

		var bottom = new HBoxContainer();
		var settingsButton = Ui.Button("Settings", OpenSettings, 13);
		bottom.AddChild(settingsButton);
		var agentButton = Ui.Button("Custom AI", OpenCustomAi, 13);
		agentButton.TooltipText = "Set the dials of two computer players (\"custom1\" and \"custom2\" in the personality lists)";
		agentButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		bottom.AddChild(agentButton);
		var quit = Ui.Button("Quit", () => GetTree().Quit(), 13);
		quit.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
		bottom.AddChild(quit);
		v.AddChild(bottom);

		// Added last so it draws on top of the menu when opened.
		_settings = new SettingsScreen { Name = "Settings", Visible = false };
		AddChild(_settings);
		_customAi = new CustomAiScreen { Name = "CustomAi", Visible = false };
		AddChild(_customAi);

		// Runs last because it writes into every control created above, including both watch
		// Pickers.
		Load();
	}

	public void OpenSettings() => _settings.Open();

	public void OpenCustomAi() => _customAi.Open();

	/// <summary>The computer's most recent choice, as a spec string.</summary>
	private string ComputerSpec => "utility:" + _personalities[Math.Max(0, _personality.Selected)] + ":" + _difficulties[Math.Max(0, _difficulty.Selected)] + ((_elements.Selected > 0) ? ":" + _elementChoices[_elements.Selected] : "");
	/// <summary>
	/// Numbers items from 1: index 2 shows "3 · " followed by that difficulty's key.
	/// </summary>
	private string DifficultyLabel(int i) => $"{i + 1} · {_difficulties[i]}";

	/// <summary>
	/// Rebuilds the campaign progress line on every call, because the profile may have changed
	/// while another screen was open.
	/// </summary>
	public void ShowWith(string message = "", bool error = true)
	{
		_campaignProgress.Text = Campaigns.HasProfile
			? $"{Campaigns.Callsign}{(Campaigns.Veteran ? " (Veteran)" : "")} · {Campaigns.CompletedSet().Count} of {Campaigns.Manifest.MissionIds.Count()} complete"
			: "No campaign started";
		_message.Text = message;
		_message.AddThemeColorOverride("font_color", error ? Palette.Invalid : Palette.TextDim);
		Visible = true;
	}

	/// <summary>Accepts "address", "address:port", or an empty address for a local test.</summary>
	private void Join()
	{
		Save();
		var address = _address.Text.Trim();
		// An empty field falls back to the loopback address, which suits a local test.
		if (address.Length == 0) address = "127.0.0.1";
		var port = NetProtocol.DefaultPort;
		var colon = address.LastIndexOf(':');
		if (colon > 0 && int.TryParse(address[(colon + 1)..], out var p))
		{
			port = p;
			address = address[..colon];
		}
		JoinRequested?.Invoke(PlayerName, address, port);
	}

	private static Label Field(string text)
	{
		var l = Ui.Label(text, 13, Palette.TextDim);
		l.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		return l;
	}

	private void Load()
	{
		var cfg = new ConfigFile();
		// A missing or unreadable file leaves the defaults set in _Ready untouched.
		if (cfg.Load(SettingsPath) != Error.Ok) return;
		// These casts match the types Save writes: strings for name and address, an int for the
		// port.
		_name.Text = (string)cfg.GetValue("player", "name", "");
		_address.Text = (string)cfg.GetValue("net", "address", "127.0.0.1");
		_hostPort.Value = (int)cfg.GetValue("net", "port", NetProtocol.DefaultPort);
		// A stored name that is no longer in the catalogue gives -1, and the current selection is
		// kept.
		var personality = Array.IndexOf(_personalities, (string)cfg.GetValue("computer", "personality", "balanced"));
		if (personality >= 0) _personality.Select(personality);
		var difficulty = Array.IndexOf(_difficulties, (string)cfg.GetValue("computer", "difficulty", "advanced"));
		if (difficulty >= 0) _difficulty.Select(difficulty);
		var elements = Array.IndexOf(_elementChoices, (string)cfg.GetValue("computer", "elements", "random"));
		if (elements >= 0) _elements.Select(elements);
		// The rows use the sections "watch1" and "watch2", in the same order that Save writes
		// them.
		for (var i = 0; i < _watch.Length; i++) _watch[i].Load(cfg, $"watch{i + 1}");
	}

	/// <summary>One "watch" row: its own personality, difficulty and elements from the catalogue.</summary>
	private sealed class Picker
	{
		private readonly MainMenu _menu;

		/// <summary>
		/// Needs the menu's catalogue arrays filled already, since it copies their entries into its
		/// option buttons.
		/// </summary>
		public Picker(HBoxContainer row, MainMenu menu)
		{
			_menu = menu;
			Personality = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "How this computer plays" };
			foreach (var p in menu._personalities) Personality.AddItem(p);
			row.AddChild(Personality);
			Difficulty = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "How well it plays" };
			for (var i = 0; i < menu._difficulties.Length; i++) Difficulty.AddItem(menu.DifficultyLabel(i));
			// The watch rows default to "hard", or to the first entry when that key is absent,
			// unlike the vs-computer row's "advanced".
			Difficulty.Select(Math.Max(0, Array.IndexOf(menu._difficulties, "hard")));
			row.AddChild(Difficulty);
			Elements = new OptionButton { FocusMode = Control.FocusModeEnum.None, TooltipText = "Which elements it takes (a single element never adds a second)" };
			foreach (var e in menu._elementChoices) Elements.AddItem(Agents.ElementChoiceLabel(e));
			row.AddChild(Elements);
		}

		public readonly OptionButton Personality;
		public readonly OptionButton Difficulty;
		public readonly OptionButton Elements;

		/// <summary>
		/// Same format as ComputerSpec, but built from this row's own three option buttons.
		/// </summary>
		public string Spec => "utility:" + _menu._personalities[Math.Max(0, Personality.Selected)] + ":"
			+ _menu._difficulties[Math.Max(0, Difficulty.Selected)]
			+ ((Elements.Selected > 0) ? ":" + _menu._elementChoices[Elements.Selected] : "");

		/// <summary>
		/// Uses the same -1 rule as MainMenu.Load: unknown stored names keep the current selection.
		/// </summary>
		public void Load(ConfigFile cfg, string section)
		{
			var p = Array.IndexOf(_menu._personalities, (string)cfg.GetValue(section, "personality", "balanced"));
			if (p >= 0) Personality.Select(p);
			var d = Array.IndexOf(_menu._difficulties, (string)cfg.GetValue(section, "difficulty", "hard"));
			if (d >= 0) Difficulty.Select(d);
			var e = Array.IndexOf(_menu._elementChoices, (string)cfg.GetValue(section, "elements", "random"));
			if (e >= 0) Elements.Select(e);
		}

		/// <summary>
		/// Personality and difficulty are skipped when their lists are empty, so indexing cannot
		/// run past an empty array. Elements are always written.
		/// </summary>
		public void Save(ConfigFile cfg, string section)
		{
			if (_menu._personalities.Length > 0) cfg.SetValue(section, "personality", _menu._personalities[Math.Max(0, Personality.Selected)]);
			if (_menu._difficulties.Length > 0) cfg.SetValue(section, "difficulty", _menu._difficulties[Math.Max(0, Difficulty.Selected)]);
			cfg.SetValue(section, "elements", _menu._elementChoices[Math.Max(0, Elements.Selected)]);
		}
	}

	private void Save()
	{
		var cfg = new ConfigFile();
		// The load result is ignored, so a missing file just starts an empty config.
		cfg.Load(SettingsPath); // keep any other settings
		cfg.SetValue("player", "name", _name.Text.Trim());
		cfg.SetValue("net", "address", _address.Text.Trim());
		cfg.SetValue("net", "port", (int)_hostPort.Value);
		if (_personalities.Length > 0) cfg.SetValue("computer", "personality", _personalities[Math.Max(0, _personality.Selected)]);
		if (_difficulties.Length > 0) cfg.SetValue("computer", "difficulty", _difficulties[Math.Max(0, _difficulty.Selected)]);
		cfg.SetValue("computer", "elements", _elementChoices[Math.Max(0, _elements.Selected)]);
		// Each watch row writes to its own section, so the two rows never overwrite each other.
		for (var i = 0; i < _watch.Length; i++) _watch[i].Save(cfg, $"watch{i + 1}");
		// Writes the merged config back in full.
		cfg.Save(SettingsPath);
	}
}
