/*
 * Shows the active scenario mission in a scrolling panel and redraws its widgets only when what it
 * would show has changed. Each frame _Process builds a signature from the scenario revision, the
 * hint level and the live objective state, and calls Rebuild on any mismatch, which clears and
 * refills the body. Hints escalate over two levels per stage. RequestHint raises the level and
 * clears the signature to force a redraw, while a new mission or stage resets it. Init must run
 * first, since it stores the session, controller and camera and creates the body.
 */
using System.Collections.Generic;
using Godot;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

public partial class ScenarioPanel : PanelContainer
{
    GameSession _session;
    PlayerController _pc;
    CameraRig _rig;
    VBoxContainer _body;
    ScenarioRuntime _shown;
    int _hintLevel;
    /// <summary>
    /// An empty signature never matches a built one, so clearing it forces the next frame to
    /// rebuild.
    /// </summary>
    string _signature = "";
    /// <summary>
    /// -1 matches no stage index, so the first frame of any mission resets the hint level.
    /// </summary>
    int _hintStage = -1;
    public event System.Action<string> MissionRequested;
    public event System.Action MenuRequested;

    public void Init(GameSession session, PlayerController pc, CameraRig rig)
    {
        _session = session; _pc = pc; _rig = rig;
        AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("416175"), 7, 1, 12));
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 7);
        scroll.AddChild(_body); AddChild(scroll);
    }

    public override void _Process(double delta)
    {
        var mission = _session?.Sim?.Scenario;
        // Forgetting the shown mission here makes a later mission start with fresh hint state.
        if (mission == null) { Visible = false; _shown = null; return; }
        if (_shown != mission) { _shown = mission; _signature = ""; _hintLevel = 0; _hintStage = -1; }
        // Hints are per stage: advancing to the next stage hides them again.
        if (_hintStage != mission.StageIndex) { _hintStage = mission.StageIndex; _hintLevel = 0; }
        bool hints = _hintLevel > 0;
        // Live progress (such as remaining enemies) must refresh even when no
        // scenario event advanced the revision counter.
        string live = string.Join(",", mission.Stage.Objectives.ConvertAll(c =>
            c.Kind == ScenarioConditionKind.ClearIsland
                ? mission.EnemiesRemaining(c.Player, c.Point).ToString()
                : (mission.IsSatisfied(c) ? "1" : "0")));
        // With revision 3, hint level 1, a ClearIsland objective with 4 enemies left and one
        // satisfied objective, the signature is "3:1:4,1".
        string signature = mission.Revision + ":" + _hintLevel + ":" + live;
        if (_signature == signature) return;
        _signature = signature; Rebuild(mission, hints);
    }

    Label Text(string text, int size = 13, Color? color = null)
    {
        var label = Ui.Label(text, size, color ?? Palette.Text, false);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        return label;
    }

    void Rebuild(ScenarioRuntime mission, bool hints)
    {
        Ui.Clear(_body);
        _body.AddChild(Text(mission.Definition.Title, 17, Palette.Flux));
        _body.AddChild(Text(mission.Finished ? (mission.Complete ? "MISSION COMPLETE" : "MISSION FAILED")
            : (mission.StageIndex + 1) + "/" + mission.Definition.Stages.Count + " · " + mission.Stage.Title, 14));
        var outcome = new HBoxContainer();
        // The buttons are made before the early return, so both finished and running missions end
        // with Restart and Campaign.
        outcome.AddChild(Ui.Button("Restart", () => MissionRequested?.Invoke(mission.Definition.Id), 12));
        outcome.AddChild(Ui.Button("Campaign", () => MenuRequested?.Invoke(), 12));
        // A finished mission shows only the title, the result and these buttons.
        if (mission.Finished)
        {
            _body.AddChild(outcome);
            return;
        }
        _body.AddChild(Text(mission.Stage.Briefing));
        if (mission.Message.Length > 0) _body.AddChild(Text(mission.Message, 13, Palette.Flux));
        foreach (var bonus in mission.Stage.Objectives.FindAll(c => c.Optional))
            _body.AddChild(Text((mission.BonusMet(bonus) ? "✓" : "○") + " Bonus: " + bonus.Text,
                12, mission.BonusMet(bonus) ? Palette.Flux : Palette.TextDim));
        var buttons = new HBoxContainer();
        buttons.AddChild(Ui.Button("Locate objective", () => Locate(mission.Stage.Focus), 12));
        buttons.AddChild(Ui.Button(hints ? "Show suggested positions" : "Need a hint?", RequestHint, 12));
        _body.AddChild(buttons);
        if (hints)
        {
            _body.AddChild(Text(mission.Stage.Hint, 12, Palette.TextDim));
            // Suggested positions appear only at level 2. Level 1 shows just the hint text.
            foreach (var item in _hintLevel >= 2 ? mission.Stage.Suggestions : new List<ScenarioHint>())
            {
                var pick = item;
                var button = Ui.Button("Try a position for " + _session.Data.Units[pick.Unit].Name, () =>
                {
                    int footprint = _session.Data.Units[pick.Unit].Footprint;
                    // The camera uses float halves of the footprint, but the marker uses integer
                    // division. At X=10 with footprint 3, the camera centres on 11.5 and the
                    // marker lands on 11.
                    _rig.CenterOn(new Vector2(pick.X + footprint * .5f, pick.Y + footprint * .5f));
                    _session.SendMarker(pick.X + footprint / 2, pick.Y + footprint / 2);
                    // Placement mode starts only when the unit is available to the local player.
                    // Otherwise the button just moves the camera and drops a marker.
                    if (Seldera.Sim.Placement.IsAvailable(_session.World, _session.LocalPlayer,
                            _session.Data.Units[pick.Unit]))
                        _pc.BeginPlacement(pick.Unit, pick.Facing);
                }, 12);
                _body.AddChild(button);
            }
        }
        _body.AddChild(outcome);
    }

    public void RequestHint()
    {
        // The level is capped at 2, so later clicks only force a redraw.
        _hintLevel = System.Math.Min(2, _hintLevel + 1);
        _signature = "";
        // The hint conversation plays only on the step to level 1, so opening suggestions does not
        // replay it.
        if (_hintLevel == 1)
        {
            var cue = _session.Scenario?.Stage.HintConversation;
            if (cue != null)
                _session.Comms?.Play(cue, _session.World.Time, false);
        }
    }

    void Locate(ScenarioPoint point)
    {
        // A stage without a focus point makes the Locate button do nothing.
        if (point == null) return;
        _rig.CenterOn(new Vector2(point.X, point.Y));
        _session.SendMarker(point.X, point.Y);
    }
}
