/*
 * The lobby screen builds all of its controls in code in _Ready and then mirrors whatever lobby
 * session Show attaches. Player edits to mode, seed, speed, seats and start are sent to the
 * session rather than applied on the screen. The session's LobbyChanged event drives Refresh,
 * which rebuilds the seat rows and resyncs the settings controls from the lobby state. _Ready must
 * run before Show, because Show and Refresh write into the controls it creates. Show drops any
 * earlier session before subscribing the new one, and Detach unhooks the event and hides the
 * screen.
 */
using System;
using System.Linq;
using Godot;
using Seldera.Sim.Ai;
using Seldera.Sim.Net;

namespace Seldera.Client;

/// <summary>The lobby room. It only talks to an <see cref="ILobbySession"/> and builds its own labels, dropdowns and
/// buttons. The player picks a mode, a seed and a speed; sitting in a seat takes it over; the leader starts the
/// match.</summary>
public partial class LobbyScreen : Control
{
    // Modes, in display order — must line up with the OptionButton items added in _Ready.
    private static readonly (LobbyMode Mode, string Label)[] Modes =
    {
        (LobbyMode.OneVsOne, "1v1"),
        (LobbyMode.TwoVsTwo, "2v2 (West vs East)"),
        (LobbyMode.FreeForAll, "4-player free for all"),
    };

    /// <summary>
    /// The session currently shown is null before Show and after Detach, which is why every handler
    /// reaches it through ?.
    /// </summary>
    private ILobbySession _lobby;
    private Label _title;
    private Label _subtitle;
    private OptionButton _mode;
    private LineEdit _seed;
    private OptionButton _speed;
    private VBoxContainer _seats;
    private Button _start;
    private Label _problem;
    private Label _log;
    private OptionButton _aiPreset;
    /// <summary>
    /// Holds the AI preset specs, index-aligned with the _aiPreset items; while it is empty,
    /// Refresh offers no "Add computer" buttons.
    /// </summary>
    private string[] _aiSpecs = Array.Empty<string>();

    /// <summary>Fired when the player backs out of the room.</summary>
    public event Action LeaveRequested;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();
        var backdrop = new ColorRect { Color = new Color("0b0f13") };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(560, 0) };
        panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("2c3540"), 8, 1, 22));
        center.AddChild(panel);
        var rows = new VBoxContainer();
        rows.AddThemeConstantOverride("separation", 10);
        panel.AddChild(rows);

        _title = Ui.Label("Lobby", 24, Palette.Flux);
        rows.AddChild(_title);
        _subtitle = Ui.Label("", 12, Palette.TextDim, true);
        rows.AddChild(_subtitle);

        // Mode / seed / speed: the controls that define what kind of match this is.
        var config = new HBoxContainer();
        config.AddChild(Ui.Label("Mode", 13, Palette.TextDim));
        _mode = new OptionButton { FocusMode = FocusModeEnum.None };
        foreach (var m in Modes) _mode.AddItem(m.Label);
        // The index i reads Modes directly because the items were added in Modes order; the seed
        // comes from the box and the speed from the current state.
        _mode.ItemSelected += i => _lobby?.Configure(Modes[i].Mode, _seed.Text, Speed);
        config.AddChild(_mode);
        config.AddChild(Ui.Label("Seed", 13, Palette.TextDim));
        _seed = new LineEdit { PlaceholderText = "random", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _seed.TextSubmitted += t =>
        {
            var l = _lobby?.Lobby;
            if (l != null) _lobby.Configure(l.Mode, t, Speed);
        };
        // Skips the call when the text already equals the lobby's seed, so leaving the box
        // unchanged sends nothing.
        _seed.FocusExited += () =>
        {
            if (_lobby?.Lobby != null && _seed.Text != _lobby.Lobby.Seed)
                _lobby.Configure(_lobby.Lobby.Mode, _seed.Text, Speed);
        };
        config.AddChild(_seed);
        config.AddChild(Ui.Label("Speed", 13, Palette.TextDim));
        _speed = new OptionButton { FocusMode = FocusModeEnum.None, TooltipText = "Game speed for the whole match" };
        // Speeds are formatted with up to two decimals, e.g. 1.5 shows as "1.5×" and 2 as "2×".
        foreach (var s in LobbyState.Speeds) _speed.AddItem($"{s:0.##}×");
        _speed.ItemSelected += i =>
        {
            var l = _lobby?.Lobby;
            if (l != null) _lobby.Configure(l.Mode, _seed.Text, LobbyState.Speeds[i]);
        };
        config.AddChild(_speed);
        rows.AddChild(config);

        var addRow = new HBoxContainer();
        addRow.AddChild(Ui.Label("Computer players", 13, Palette.TextDim));
        _aiPreset = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _aiSpecs = Agents.UtilitySpecs(DataLoader.LoadAi()).ToArray();
        foreach (var spec in _aiSpecs)
            _aiPreset.AddItem(Agents.PresetLabel(spec));
        // Preselects this preset when it is among the loaded specs; otherwise the dropdown keeps
        // whatever selection it already had.
        var defaultAi = Array.IndexOf(_aiSpecs, "utility:balanced:advanced");
        if (defaultAi >= 0)
            _aiPreset.Select(defaultAi);
        addRow.AddChild(_aiPreset);
        rows.AddChild(addRow);

        rows.AddChild(Ui.Header("Seats"));
        _seats = new VBoxContainer();
        rows.AddChild(_seats);

        var bottom = new HBoxContainer();
        // Only asks the session to start; Refresh shows this button just to the leader and
        // disables it while StartProblem reports a reason.
        _start = Ui.Button("Start match", () => _lobby?.StartMatch(), 15);
        bottom.AddChild(_start);
        _problem = Ui.Label("", 13, Palette.TextDim);
        _problem.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _problem.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        bottom.AddChild(_problem);
        bottom.AddChild(Ui.Button("Leave", () => LeaveRequested?.Invoke(), 13));
        rows.AddChild(bottom);
        _log = Ui.Label("", 12, Palette.TextDim, true);
        rows.AddChild(_log);
    }

    public void Show(ILobbySession lobby, string title, string subtitle)
    {
        // Unhooking the old session first keeps a previous lobby from still triggering Refresh on
        // this screen.
        if (_lobby != null)
            _lobby.LobbyChanged -= Refresh;
        _lobby = lobby;
        _lobby.LobbyChanged += Refresh;
        _title.Text = title;
        _subtitle.Text = subtitle;
        _log.Text = "";
        Visible = true;
        // Refreshing right away shows the current state without waiting for the next change event.
        Refresh();
    }

    public void Detach()
    {
        if (_lobby != null)
            _lobby.LobbyChanged -= Refresh;
        _lobby = null;
        Visible = false;
    }

    /// <summary>The last failure/info line the owner wants shown (e.g. why a match could not start).</summary>
    public void Log(string text)
    {
        _log.Text = text;
    }

    /// <summary>
    /// Falls back to 1 when there is no session or no lobby state yet.
    /// </summary>
    private float Speed => _lobby?.Lobby?.Speed ?? 1f;

    private void Refresh()
    {
        // Seat rows are rebuilt from scratch on every change rather than updated in place.
        Ui.Clear(_seats);
        var state = _lobby?.Lobby;
        if (state == null)
        {
            // Until the session has a lobby state, only a connecting notice is shown and starting
            // is blocked.
            _problem.Text = "Connecting…";
            _start.Disabled = true;
            return;
        }
        var iAmLeader = _lobby.IsLeader;
        _mode.Select(Array.FindIndex(Modes, m => m.Mode == state.Mode));
        _mode.Disabled = !iAmLeader; // only the leader owns these
        _aiPreset.Disabled = !iAmLeader;
        if (!_seed.HasFocus())
            _seed.Text = state.Seed; // leave the box alone while the leader is typing into it
        _seed.Editable = iAmLeader;
        // A speed missing from LobbyState.Speeds gives IndexOf -1, which is clamped to 0, so the
        // first listed speed is shown.
        _speed.Select(Math.Max(0, Array.IndexOf(LobbyState.Speeds, state.Speed)));
        _speed.Disabled = !iAmLeader;

        for (var seat = 0; seat < state.Seats.Count; seat++)
        {
            // Copies the loop counter so each button callback captures its own seat; a C# for-loop
            // variable is shared and would equal Seats.Count by the time a button is clicked.
            var s = seat;
            var occupant = state.Seats[seat];
            var row = new HBoxContainer();
            row.AddChild(new ColorRect { Color = Palette.Player(seat), CustomMinimumSize = new Vector2(14, 14),
                SizeFlagsVertical = SizeFlags.ShrinkCenter });
            row.AddChild(Ui.Label($"Seat {seat + 1}", 13, Palette.TextDim));
            var team = Ui.Label(LobbyState.TeamName(state.Mode, seat), 12, Palette.TextDim);
            team.CustomMinimumSize = new Vector2(100, 0);
            row.AddChild(team);
            // An empty seat reads "(open)"; otherwise the name gets tags, e.g. PeerId 3 with
            // MyPeer 3 and LeaderPeer 3 gives "Name  (you)  · leader". The PeerId != 0 checks stop
            // a zero peer id from matching a zero MyPeer or LeaderPeer.
            var who = Ui.Label(
                occupant.Empty ? "(open)" : occupant.Name +
                    (occupant.PeerId != 0 && occupant.PeerId == _lobby.MyPeer ? "  (you)" : "") +
                    (occupant.PeerId != 0 && occupant.PeerId == state.LeaderPeer ? "  · leader" : ""),
                14, occupant.Empty ? Palette.TextDim : Palette.Player(seat).Lightened(0.3f));
            who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(who);
            // "Sit here" is offered only on empty seats and only once this client has a non-zero
            // peer id.
            if (occupant.Empty && _lobby.MyPeer != 0)
                row.AddChild(Ui.Button("Sit here", () => _lobby?.TakeSeat(s), 12));
            if (iAmLeader && occupant.Empty && _aiSpecs.Length > 0)
                row.AddChild(Ui.Button("Add computer", () =>
                    _lobby?.SetAi(s, _aiSpecs[Math.Max(0, _aiPreset.Selected)]), 12));
            if (iAmLeader && occupant.IsAi)
                row.AddChild(Ui.Button("Remove", () => _lobby?.SetAi(s, ""), 12));
            _seats.AddChild(row);
        }

        // A null result means the match can start. Otherwise the text is the reason, shown to
        // everyone, while non-leaders with no problem see the waiting line.
        var problem = state.StartProblem();
        _start.Visible = iAmLeader;
        _start.Disabled = problem != null;
        _problem.Text = problem ?? (iAmLeader ? "Ready" : "Waiting for the leader to start");
    }
}
