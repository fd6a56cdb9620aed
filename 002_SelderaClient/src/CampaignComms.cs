/*
 * Drives a Godot HUD overlay that shows a campaign scenario's current objective, meters, deadline,
 * radio transmissions and a log of past messages. _Ready builds every panel once and leaves the
 * overlay hidden. Each frame, _Process reads the session's Scenario and Comms, compares their
 * serial counters with cached copies to spot stage changes, new lines and new focus requests, and
 * then updates labels, map markers, camera pans, structure highlights and sound cues. Buttons and
 * keys route back into the session's Comms (Advance, DismissRadio) or toggle the log and locate
 * the objective. Init must supply the session, camera rig and player controller before _Process
 * meets a scenario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

public partial class CampaignComms : Control
{
    /// <summary>
    /// Raised by the Hint button; this class never handles it itself.
    /// </summary>
    public event Action? HelpRequested;
    private GameSession _session = null!;
    private CameraRig _rig = null!;
    private PlayerController _pc = null!;
    private PanelContainer _tracker = null!, _radio = null!, _log = null!;
    private Label _objective = null!, _progress = null!, _speaker = null!, _role = null!, _message = null!, _transition = null!, _paused = null!;
    private VBoxContainer _history = null!;
    private Button _advance = null!, _dismiss = null!, _hint = null!;
    private ColorRect _blocker = null!;
    private CommsPortrait _portrait = null!;
    private AudioStreamPlayer _audio = null!;
    private AudioStreamWav[] _tones = [];
    private ScenarioRuntime? _mission;
    /// <summary>
    /// The line serial and index start at -1, so any non-negative values from Comms count as a
    /// change on the first frame; _historyCount is how many Comms.History entries are already in
    /// the log view.
    /// </summary>
    private int _stageSerial, _lineSerial = -1, _lineIndex = -1, _historyCount, _focusCount;
    /// <summary>
    /// Wall-clock seconds after which the transition banner hides; the banner fades during its last
    /// second.
    /// </summary>
    private double _bannerUntil;
    private bool _logOpen;
    /// <summary>
    /// Set by a focus request or a line's focus, it overrides the computed objective point until
    /// the stage changes or the scenario is swapped.
    /// </summary>
    private ScenarioPoint? _requestedFocus;
    private VBoxContainer _meterBox = null!;
    /// <summary>
    /// Keyed by meter Id and rebuilt when the scenario changes; the lookup during updates expects
    /// every defined meter to have an entry.
    /// </summary>
    private readonly Dictionary<string, (Label label, ProgressBar bar)> _meterViews = new();

    /// <summary>
    /// Returns whether the log was open, so Escape is consumed only when it actually closed
    /// something.
    /// </summary>
    public bool CloseLog() { if (!_logOpen) return false; _logOpen = false; _log.Visible = false; return true; }

    public void Init(GameSession session, CameraRig rig, PlayerController pc) { _session = session; _rig = rig; _pc = pc; }

    public override void _Ready()
    {
        // The full-screen root ignores the mouse so clicks reach the game except over the panels.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // A light dim layer shown while a transmission blocks play; it also ignores the mouse, so
        // it does not catch clicks.
        _blocker = new ColorRect { Color = new Color(0, 0, 0, .18f), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _blocker.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_blocker);

        _tracker = Panel();
        _tracker.Name = "ObjectiveTracker";
        _tracker.Position = new Vector2(12, 52);
        _tracker.CustomMinimumSize = new Vector2(350, 0);
        var tb = new VBoxContainer();
        tb.AddThemeConstantOverride("separation", 4);
        _tracker.AddChild(tb);
        tb.AddChild(Text("FIELD OBJECTIVE", 11, Palette.TextDim));
        _objective = Text("", 15);
        tb.AddChild(_objective);
        _progress = Text("", 12, Palette.Flux);
        tb.AddChild(_progress);
        _meterBox = new();
        tb.AddChild(_meterBox);
        var trow = new HBoxContainer();
        tb.AddChild(trow);
        trow.AddChild(Ui.Button("Locate [J]", Locate, 11));
        trow.AddChild(Ui.Button("Comms [L]", ToggleLog, 11));
        _hint = Ui.Button("Hint", () => HelpRequested?.Invoke(), 11);
        trow.AddChild(_hint);
        AddChild(_tracker);

        _transition = Text("", 24, Palette.Flux);
        _transition.HorizontalAlignment = HorizontalAlignment.Center;
        _transition.MouseFilter = MouseFilterEnum.Ignore;
        _transition.SetAnchorsPreset(LayoutPreset.CenterTop);
        _transition.OffsetLeft = 16; _transition.OffsetRight = -16; _transition.OffsetTop = 192;
        _transition.AddThemeConstantOverride("outline_size", 5);
        _transition.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, .8f));
        AddChild(_transition);

        _radio = Panel();
        _radio.Name = "RadioTransmission";
        var rh = new HBoxContainer();
        rh.AddThemeConstantOverride("separation", 12);
        _radio.AddChild(rh);
        _portrait = new();
        rh.AddChild(_portrait);
        var rv = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rh.AddChild(rv);
        var ident = new HBoxContainer();
        rv.AddChild(ident);
        _speaker = Text("", 15, Palette.Flux);
        _speaker.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        ident.AddChild(_speaker);
        _speaker.AutowrapMode = TextServer.AutowrapMode.Off;
        _paused = Text("TRANSMISSION · PAUSED", 11, new("e7bd74"));
        ident.AddChild(_paused);
        _paused.AutowrapMode = TextServer.AutowrapMode.Off;
        _role = Text("", 11, Palette.TextDim);
        rv.AddChild(_role);
        _message = Text("", 15);
        _message.CustomMinimumSize = new Vector2(0, 48);
        _message.MouseFilter = MouseFilterEnum.Ignore;
        rv.AddChild(_message);
        var rrow = new HBoxContainer();
        rv.AddChild(rrow);
        _advance = Ui.Button("Continue", Advance, 11);
        rrow.AddChild(_advance);
        _dismiss = Ui.Button("Close transmission", () => _session.Comms?.DismissRadio(), 11);
        rrow.AddChild(_dismiss);
        // A left click anywhere on the radio panel advances, and AcceptEvent stops that click from
        // reaching other controls.
        _radio.GuiInput += e => { if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left) { Advance(); _radio.AcceptEvent(); } };
        AddChild(_radio);

        _log = Panel();
        _log.Name = "CommsLog";
        _log.Visible = false;
        _log.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _log.OffsetLeft = 24; _log.OffsetRight = -24; _log.OffsetTop = 54; _log.OffsetBottom = -32;
        var lv = new VBoxContainer();
        _log.AddChild(lv);
        var top = new HBoxContainer();
        lv.AddChild(top);
        var title = Text("COMMS & OBJECTIVE RECORD", 18, Palette.Flux);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(title);
        top.AddChild(Ui.Button("Close [L / Esc]", () => CloseLog(), 12));
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        lv.AddChild(scroll);
        _history = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _history.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_history);
        AddChild(_log);

        _audio = new AudioStreamPlayer();
        AddChild(_audio);
        // Cue index 0 is an ordinary line, 1 is a stage update or the "ilan" speaker, 2 is an
        // alert; each pair gives the first and second pitch in Hz.
        _tones = [Tone(260,390),Tone(420,560),Tone(520,260)];
        // Stays hidden until _Process finds a scenario outside the briefing.
        Visible = false;
    }
    private static Label Text(string text, int size, Color? color = null) => Ui.Label(text, size, color ?? Palette.Text, true);
    private static PanelContainer Panel() { var p = new PanelContainer(); p.AddThemeStyleboxOverride("panel", Ui.Box(new Color(.045f,.065f,.08f,.93f), new Color("3b5260"), 6, 1, 10)); return p; }

    public override void _Process(double delta)
    {
        var mission = _session?.Scenario;
        // Visibility is recomputed every frame, so the overlay hides while the briefing is open
        // and returns after it closes.
        Visible = mission is not null && !_session!.BriefingOpen;
        if (mission is null) { _mission = null; return; }
        // A different scenario instance resets all cached counters, the log and the meter rows;
        // the focus count is synced so focus requests made before this frame are not replayed.
        if (_mission != mission)
        {
            _mission = mission;
            _stageSerial = 0; _lineSerial = -1; _historyCount = 0;
            _focusCount = mission.FocusCount;
            _logOpen = false; Ui.Clear(_history); _requestedFocus = null;
            Ui.Clear(_meterBox); _meterViews.Clear();
            foreach (var meter in mission.Definition.Meters)
            {
                var l = Text(meter.Label, 12, Palette.Flux);
                _meterBox.AddChild(l);
                var bar = new ProgressBar { MinValue = 0, MaxValue = meter.Maximum, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 8) };
                _meterBox.AddChild(bar);
                _meterViews[meter.Id] = (l, bar);
            }
        }
        // Even while hidden, the reset above has already run, so a briefing that opens on a new
        // scenario still starts from clean state.
        if (!Visible) return;
        var comms = _session.Comms!;
        // The tracker shows the first required objective that is not yet met; optional objectives
        // are never shown here.
        var objective = mission.Stage.Objectives.FirstOrDefault(c => !c.Optional && !mission.IsSatisfied(c));
        _session.ObjectiveMarker = mission.Finished ? null : ObjectivePoint();
        _tracker.Visible = !mission.Finished;
        // Width is capped at 380 px and keeps a 24 px margin on narrow screens; height follows the
        // content.
        _tracker.Size = new Vector2(Mathf.Min(380, Size.X - 24), _tracker.GetCombinedMinimumSize().Y);
        _objective.Text = objective?.Text ?? mission.Stage.Title;
        _progress.Text = objective is null ? "" : mission.ProgressText(objective);
        foreach (var meter in mission.Definition.Meters)
        {
            var (label, bar) = _meterViews[meter.Id];
            bar.Value = mission.Meters[meter.Id];
            label.Text = $"{meter.Label}: {mission.Meters[meter.Id]:0.0} / {meter.Maximum:0.0}";
        }
        foreach (var marker in mission.Markers.Where(m => m.Definition.Label.Length > 0)) _progress.Text += "\n" + marker.Definition.Label;
        // Remaining time is rounded up to whole seconds: 75.2 becomes 76, shown as "1:16 left",
        // and is joined with a dot separator only if the progress text is not empty.
        if (mission.DeadlineLeft is { } left) { int total=(int)Math.Ceiling(left); _progress.Text += (_progress.Text.Length>0?"  ·  ":"")+$"{total/60}:{total%60:00} left"; }
        // The hint button relabels once the stage's HintAfterSeconds of world time have passed
        // since the stage began.
        _hint.Text = _session.World.Time - mission.StageStartedAt >= mission.Stage.HintAfterSeconds ? "Need a hint?" : "Help";
        // Real time from the engine clock, so banner timing does not depend on simulation speed.
        double now = Time.GetTicksMsec() / 1000.0;
        if (_stageSerial != comms.StageSerial)
        {
            _stageSerial = comms.StageSerial;
            _requestedFocus = null;
            _transition.Text = "OBJECTIVE UPDATED\n" + mission.Stage.Title;
            _transition.AddThemeColorOverride("font_color", Palette.Flux);
            _bannerUntil = now + 2;
            Cue(1);
            // Marks the new objective's location on the map when one can be found.
            if (ObjectivePoint() is { } objPoint) _session.SendMarker(objPoint.X, objPoint.Y);
        }
        // A new focus request is only marked here; if Focus is null the count is still synced and
        // nothing happens.
        if (_focusCount != mission.FocusCount) { _focusCount = mission.FocusCount; if (mission.Focus is { } focus) { _requestedFocus = focus; _session.SendMarker(focus.X, focus.Y); } }
        // Fires both for a new transmission and for stepping to another line within the same one.
        if (_lineSerial != comms.TransmissionSerial || _lineIndex != comms.LineIndex)
        {
            bool newTransmission = _lineSerial != comms.TransmissionSerial;
            _lineSerial = comms.TransmissionSerial;
            _lineIndex = comms.LineIndex;
            if (comms.Line is { } line)
            {
                var speaker = comms.Characters[line.Speaker];
                var color = Color.FromString(speaker.Color, Palette.Flux);
                _speaker.Text = speaker.Name;
                _speaker.AddThemeColorOverride("font_color", color);
                _role.Text = speaker.Role;
                _portrait.SetSpeaker(line.Speaker, speaker.Name, color, line.Expression);
                _message.Text = line.Text;
                Cue(comms.Conversation.Mode == ScenarioCommsMode.Alert ? 2 : line.Speaker == "ilan" ? 1 : 0);
                // A line's own Select or Focus takes priority; the conversation-level value
                // applies only to the first line seen of a new transmission, and a highlight needs
                // the tag to map to an existing structure.
                if ((line.Select ?? (newTransmission ? comms.Conversation.Select : null)) is { } selectTag && mission.Tags.TryGetValue(selectTag, out int structureId) && _session.World.GetStructure(structureId) is not null) _pc.Highlight(structureId);
                if ((line.Focus ?? (newTransmission ? comms.Conversation.Focus : null)) is { } p)
                {
                    _requestedFocus = p;
                    _session.SendMarker(p.X, p.Y);
                    // The camera moves only in Paused mode; other modes just get a map marker.
                    if (comms.Conversation.Mode == ScenarioCommsMode.Paused) _rig.PanTo(new(p.X, p.Y));
                }
                // Alert transmissions also show their title as an amber banner for 3 seconds.
                if (newTransmission && comms.Conversation.Mode == ScenarioCommsMode.Alert)
                {
                    _transition.Text = comms.Conversation.Title; _transition.AddThemeColorOverride("font_color", new("f1bd73")); _bannerUntil = now + 3;
                }
            }
        }
        _transition.Visible = now < _bannerUntil && !mission.Finished;
        // Alpha is the seconds remaining capped at 1, so with 0.4 s left the banner is drawn at
        // 40% opacity.
        if (_transition.Visible) _transition.Modulate = new(1, 1, 1, (float)Math.Min(1, (_bannerUntil - now)));
        _blocker.Visible = comms.IsBlocking;
        _radio.Visible = comms.Line is not null;
        _radio.Position = new(12, Size.Y - 184);
        _radio.Size = new(Mathf.Min(680, Size.X - 24), 146);
        // Comms controls the typewriter reveal; the full text is already set and only the visible
        // count changes.
        _message.VisibleCharacters = comms.VisibleCharacters;
        _paused.Visible = comms.IsBlocking;
        // One button reveals the rest of the text, continues a blocking transmission, or steps to
        // the next line.
        _advance.Text = comms.Revealing ? "Reveal text" : comms.IsBlocking ? "Continue [Enter]" : "Next";
        _dismiss.Visible = !comms.IsBlocking;
        _log.Visible = _logOpen;
        // History rows are built only while the log is open, so the backlog is added in one pass
        // when it opens.
        while (_logOpen && _historyCount < comms.History.Count)
        {
            var entry = comms.History[_historyCount++];
            // Unknown speakers fall back to the heading, and the heading is not repeated when it
            // equals the name.
            string speakerName = comms.Characters.TryGetValue(entry.Speaker, out var speaker) ? speaker.Name : entry.Heading;
            string header = speakerName == entry.Heading ? speakerName : $"{speakerName} · {entry.Heading}";
            _history.AddChild(Text($"[{Campaigns.Clock(entry.Time)}] {header}", 12, Palette.Flux));
            _history.AddChild(Text(entry.Text, 14));
            _history.AddChild(new HSeparator());
        }
    }

    /// <summary>
    /// Resolves where the objective is, in priority order: a requested focus, the first target tag
    /// that maps to a live structure, the nodejack special case, the objective's own point, then
    /// the stage focus.
    /// </summary>
    private ScenarioPoint? ObjectivePoint()
    {
        if (_mission is null) return null;
        if (_requestedFocus is not null) return _requestedFocus;
        var objective = _mission.Stage.Objectives.FirstOrDefault(c=>!c.Optional && !_mission.IsSatisfied(c));
        Structure? tagged = objective is null ? null : objective.Targets.Select(t => _mission.Tags.TryGetValue(t, out int id)?_session.World.GetStructure(id):null).FirstOrDefault(s=>s is not null);
        if (tagged is not null) return new() { X=(int)tagged.Center.X, Y=(int)tagged.Center.Y };
        // For a "build a nodejack" objective, points at an unfinished nodejack the player owns, or
        // else at the not-removed node with NodejackId 0 that lies closest to the player's core.
        if (objective?.Kind == ScenarioConditionKind.Built && objective.Unit == "nodejack")
        {
            var foundation = _session.World.Structures.FirstOrDefault(s=>!s.Dead && s.Owner==_session.LocalPlayerId && s.Def.Role==InfraRole.Nodejack && !s.Completed);
            if (foundation is not null) return new() { X=(int)foundation.Center.X, Y=(int)foundation.Center.Y };
            var nearest = _session.World.Nodes.Where(n=>!n.Removed && n.NodejackId==0).MinBy(n=>V2.Distance(n.Center,_session.World.GetStructure(_session.LocalPlayer.CoreId)!.Center));
            if (nearest is not null) return new() { X=(int)nearest.Center.X, Y=(int)nearest.Center.Y };
        }
        return objective?.Point ?? _mission.Stage.Focus;
    }
    /// <summary>
    /// Does nothing when no point can be resolved; otherwise it pans the camera and drops a marker.
    /// </summary>
    private void Locate() { if (ObjectivePoint() is not {} p) return; _rig.PanTo(new(p.X, p.Y)); _session.SendMarker(p.X, p.Y); }
    private void Advance() { _session.Comms?.Advance(); }
    private void ToggleLog() { _logOpen = !_logOpen; _log.Visible = _logOpen; }
    /// <summary>
    /// Only fresh presses count, not held-key repeats: L toggles the log, J locates and Enter
    /// advances a blocking transmission only when the log is closed, and Escape is consumed only if
    /// it closed the log.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent e)
    {
        if (!Visible || e is not InputEventKey { Pressed:true,Echo:false } k) return;
        if (k.Keycode == Key.L) ToggleLog();
        else if (k.Keycode == Key.J && !_logOpen) Locate();
        else if (k.Keycode == Key.Escape && CloseLog()) { }
        else if ((k.Keycode == Key.Enter || k.Keycode == Key.KpEnter) && !_logOpen && (_session.Comms?.IsBlocking ?? false)) Advance();
        else return;
        // Reached only by the handled keys; all other keys return earlier and pass on to other
        // nodes.
        GetViewport().SetInputAsHandled();
    }
    private void Cue(int kind)
    {
        // Skips playback when effects are muted or at zero volume.
        if (SfxPlayer.Muted || SfxPlayer.Volume <= 0f) return;
        _audio.Stream = _tones[kind];
        // Plays at 22% of the effects volume, floored at 0.001 so the dB value stays finite;
        // volume 1 gives 0.22, about -13.2 dB.
        _audio.VolumeDb = Mathf.LinearToDb(Mathf.Max(.001f, SfxPlayer.Volume*.22f));
        _audio.Play();
    }
    static AudioStreamWav Tone(double first,double second)
    {
        // 5280 samples at 24000 Hz last 0.22 s, with two bytes per 16-bit mono sample.
        const int rate=24000,count=5280; var data=new byte[count*2];
        for(int i=0;i<count;i++)
        {
            // The first pitch plays for the first 0.11 s and the second pitch for the rest.
            double t=i/(double)rate, frequency=t<.11?first:second;
            // Fades in over the first 200 samples and out over the last 500 to avoid clicks at the
            // edges.
            double envelope=Math.Min(1,i/200.0)*Math.Min(1,(count-i)/500.0);
            short sample=(short)(Math.Sin(Math.PI*2*frequency*t)*envelope*9000);
            // Each sample is written low byte first, the little-endian order the 16-bit format
            // reads.
            data[i*2]=(byte)(sample&255); data[i*2+1]=(byte)(sample>>8);
        }
        return new AudioStreamWav{Format=AudioStreamWav.FormatEnum.Format16Bits,MixRate=rate,Data=data};
    }
}
