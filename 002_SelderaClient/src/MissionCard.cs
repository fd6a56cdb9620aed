/*
 * A Godot panel that polls the session's current scenario every frame and shows a briefing when a
 * new mission appears, then a results screen once it ends. Handling a mission's end records the
 * win with Campaigns once and schedules the results two seconds later. The results then wait for
 * any comms debrief to finish. Buttons only raise events for the campaign board to act on. Init
 * must run first, because _Process does nothing while the session is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

/// <summary>The mission's card: premise, characters, objectives, the
/// time to beat and the results screen. Read-only.</summary>
public partial class MissionCard : PanelContainer
{
    /// <summary>
    /// Set only by Init.
    /// </summary>
    private GameSession _session = null!;
    private VBoxContainer _box = null!;
    private HBoxContainer _actions = null!;
    /// <summary>
    /// Each field holds the mission object whose briefing or results were last built, compared by
    /// reference, so each screen is built once per mission.
    /// </summary>
    private ScenarioRuntime? _briefed, _debriefed;
    /// <summary>
    /// Marks the mission whose end has already been handled, so the win is recorded and the timer
    /// set only once.
    /// </summary>
    private ScenarioRuntime? _finished;
    /// <summary>
    /// True only while the briefing is on screen, which is what lets Enter start the mission.
    /// </summary>
    private bool _briefing;
    /// <summary>
    /// Ensures BeginDebrief is requested at most once per finished mission.
    /// </summary>
    private bool _dialogueQueued;
    /// <summary>
    /// Taken together with _playedBefore at the finish, so a first-ever win is not announced as a
    /// new best.
    /// </summary>
    private bool _newBest;
    private bool _playedBefore;
    /// <summary>
    /// Seconds since engine start at which the results may appear.
    /// </summary>
    private double _debriefAt;
    /// <summary>
    /// Missions this win opened, worked out against the completed set as it stood before the win.
    /// </summary>
    private List<string> _opened = new();

    // Choosing the next mission, or retrying this one, lives on the
    // campaign board; this card only asks for it.
    public event Action<string>? MissionRequested;
    public event Action? CampaignRequested;
    public event Action<string>? CampaignSectionRequested;

    public void Init(GameSession session)
    {
        _session = session;
    }

    public override void _Ready()
    {
        // Builds a scrolling text box above a row of action buttons, and starts hidden until a
        // briefing is shown.
        CustomMinimumSize = new Vector2(500, 0);
        AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("416175"), 8, 1, 20));
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(480, 400), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _box.AddThemeConstantOverride("separation", 9);
        scroll.AddChild(_box);
        var layout = new VBoxContainer();
        AddChild(layout);
        layout.AddChild(scroll);
        _actions = new HBoxContainer();
        _actions.AddThemeConstantOverride("separation", 8);
        layout.AddChild(_actions);
        Visible = false;
    }

    public override void _Process(double delta)
    {
        if (_session == null)
            return;
        var mission = _session.Scenario;
        if (mission == null)
        {
            // With no scenario, all per-mission state is reset so the next mission gets a fresh
            // briefing.
            Visible = _briefing = false;
            _briefed = _debriefed = null;
            _finished = null;
            return;
        }
        // A new mission object replaces the old screen and clears any earlier results.
        if (_briefed != mission)
        {
            _briefed = mission;
            _debriefed = null;
            ShowBriefing(mission);
        }
        // Results follow the mission's end by two seconds, and wait until
        // any debrief dialogue is done.
        if (mission.Finished && _finished != mission)
        {
            // A mission that ends while the session still reports its briefing open is begun
            // first.
            if (_session.BriefingOpen)
                _session.BeginScenario();
            _finished = mission;
            // For example, a finish at 65000 ms of ticks gives 67.0, so results appear on the
            // first frame at or after 67 seconds.
            _debriefAt = Time.GetTicksMsec() / 1000.0 + 2;
            _dialogueQueued = false;
            _briefing = Visible = false;
            if (mission.Complete)
            {
                // This must be read before RecordWin runs, so that the played-before check and the
                // opened list reflect the state before this win.
                var before = Campaigns.CompletedSet();
                _playedBefore = before.Contains(mission.Definition.Id);
                _opened = Campaigns.Manifest.OpenedBy(mission.Definition.Id, before);
                _newBest = Campaigns.RecordWin(mission.Definition.Id, _session.World.Time, mission.BonusesMet);
                // A finished mission makes its follow-ups available.
                _session.Comms?.SetPendingIntermissions(Campaigns.PendingIntermissions());
            }
        }
        if (mission.Finished && _debriefed != mission && Time.GetTicksMsec() / 1000.0 >= _debriefAt)
        {
            if (!_dialogueQueued)
            {
                _dialogueQueued = true;
                if (mission.Complete)
                    _session.Comms?.BeginDebrief(_session.World.Time, mission.Debrief);
            }
            // The check also passes when Comms is null, so results still appear without a comms
            // panel.
            if (_session.Comms?.DebriefPending != true)
            {
                _debriefed = mission;
                ShowDebrief(mission);
            }
        }
    }

    private Label Text(string text, int size = 13, Color? color = null) =>
        Ui.Label(text, size, color ?? Palette.Text);

    /// <summary>
    /// Optional presentation lines appear only when they are non-empty, and the premise falls back
    /// to the summary.
    /// </summary>
    private void ShowBriefing(ScenarioRuntime mission)
    {
        var definition = mission.Definition;
        Ui.Clear(_box);
        Ui.Clear(_actions);
        _box.AddChild(Text(definition.Title, 22, Palette.Flux));
        // Brief fiction, where the mission has it.
        if (definition.Presentation.Identifier.Length > 0)
            _box.AddChild(Text(definition.Presentation.Identifier, 12, Palette.Flux));
        if (definition.Presentation.Location.Length > 0)
            _box.AddChild(Text(definition.Presentation.Location, 12, Palette.TextDim));
        if (definition.Duration.Length > 0)
            _box.AddChild(Text(definition.Duration, 12, Palette.TextDim));
        _box.AddChild(Text(
            definition.Presentation.Premise.Length > 0 ? definition.Presentation.Premise : definition.Summary));
        foreach (var character in definition.Presentation.Characters.Values)
            _box.AddChild(Text($"{character.Name} — {character.Role}", 12,
                Color.FromString(character.Color, Palette.Flux)));
        _box.AddChild(Ui.Header("Forces"));
        foreach (var line in CampaignScreen.Forces(definition, _session.Data))
            _box.AddChild(Text(line, 12));
        _box.AddChild(Ui.Header("First objective"));
        // The current stage needs at least one non-optional objective, because First throws if
        // there is none.
        _box.AddChild(Text(
            mission.Stage.Objectives.First(c => !c.Optional).Text, 12));
        var begin = Ui.Button("Begin [Enter]", Begin, 15);
        _actions.AddChild(begin);
        _briefing = Visible = true;
    }

    /// <summary>
    /// Shared by the Begin button and the Enter key.
    /// </summary>
    private void Begin()
    {
        _briefing = false;
        _session.BeginScenario();
        Visible = false;
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Only a fresh press of Enter or keypad Enter, not a repeat, and only during a visible
        // briefing starts the mission.
        if (!Visible || !_briefing ||
            e is not InputEventKey key || !key.Pressed || key.Echo ||
            key.Keycode is not (Key.Enter or Key.KpEnter))
            return;
        Begin();
        // Marking the input handled stops other nodes from also acting on the same Enter.
        GetViewport().SetInputAsHandled();
    }

    private void ShowDebrief(ScenarioRuntime mission)
    {
        var definition = mission.Definition;
        var manifest = Campaigns.Manifest;
        double elapsed = _session.World.Time;
        Ui.Clear(_box);
        Ui.Clear(_actions);
        _box.AddChild(Text(
            mission.Complete ? "MISSION COMPLETE" : "MISSION FAILED",
            22, mission.Complete ? Palette.Valid : Palette.Invalid));
        _box.AddChild(Text(definition.Title, 14, Palette.Flux));
        if (mission.Outcome.Length > 0)
            _box.AddChild(Text(mission.Outcome));
        // Stays null on a failure. On a win it is computed after RecordWin, so the completed set
        // already includes this mission.
        string? next = null;
        if (mission.Complete)
        {
            // The suffix appears only for a new best on a mission that had been won before.
            string best = _newBest && _playedBefore ? " · a new best" : "";
            _box.AddChild(Text($"Time {Campaigns.Clock(elapsed)}{best}"));
            if (mission.BonusesTotal > 0)
                _box.AddChild(Text($"Bonus objectives: {mission.BonusesMet} of {mission.BonusesTotal}"));
            var mine = manifest.Mission(definition.Id);
            if (mine?.Rewards is { Count: > 0 } rewards)
                foreach (var reward in rewards)
                    _box.AddChild(Text($"Unlocked: {reward}", 13, Palette.Flux));
            if (_opened.Count > 0)
                _box.AddChild(Text(
                    $"Now open: {string.Join(", ", _opened.Select(Campaigns.Title))}", 13, Palette.Flux));
            next = manifest.NextAfter(definition.Id, Campaigns.CompletedSet());
        }
        else
        {
            _box.AddChild(Text("Try another approach.", 12, Palette.TextDim));
        }
        // The buttons go into a nested row inside _actions.
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        if (next != null)
            actions.AddChild(Ui.Button($"Next: {Campaigns.Title(next)}", () => MissionRequested?.Invoke(next), 13));
        actions.AddChild(Ui.Button(mission.Complete ? "Play again" : "Retry",
            () => MissionRequested?.Invoke(definition.Id), 13));
        // A win with a handoff section leads to that section of the board, and every other case
        // leads to the campaign.
        if (mission.Complete && definition.Presentation.HandoffSection is { } section)
            actions.AddChild(Ui.Button("Contract board", () => CampaignSectionRequested?.Invoke(section), 13));
        else
            actions.AddChild(Ui.Button("Campaign", () => CampaignRequested?.Invoke(), 13));
        _actions.AddChild(actions);
        _briefing = false;
        Visible = true;
    }
}
