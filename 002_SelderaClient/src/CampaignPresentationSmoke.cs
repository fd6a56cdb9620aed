/*
 * A smoke test that runs as a SceneTree. It adds a Main node, waits for its GameSession and then
 * steps through briefing, opening radio, blocking comms and a scripted trigger, checking pause and
 * tick behaviour at each step. A phase moves on only after its own delay on _age, and _age is
 * reset at each transition. A failed Check throws, is printed and quits with code 1; success quits
 * with 0. With the --capture-comms user argument, detour phases 10 and 11 save screenshots and
 * then rejoin the main path.
 */
using System;
using System.Linq;
using Godot;
using Seldera.Client;
using Seldera.Sim.Scenarios;
public partial class CampaignPresentationSmoke : SceneTree
{
	GameSession? _session;
	/// <summary>
	/// Phases: 0 briefing, 1 radio and income, 2 controlled transition, 3 reveal and resume, 10 and
	/// 11 capture detours, 4 finished.
	/// </summary>
	int _phase;
		double _age;
		/// <summary>
		/// Each capture detour runs once; without these flags, phases 1 and 2 would re-enter their
		/// detour every time.
		/// </summary>
		bool _capturedRadio, _capturedLog;
			bool CaptureEnabled => OS.GetCmdlineUserArgs().Contains("--capture-comms");
		void Capture(string name)
		{
				if (!CaptureEnabled) return;
				var image = Root.GetTexture().GetImage();
				DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath("res://screenshots/campaign"));
				Check(image.SavePng("res://screenshots/campaign/comms-" + name + ".png") == Error.Ok, "The comms screenshot " + name + " must be saved.");
		}
	/// <summary>
	/// Main is added deferred, so the session is looked up in _Process rather than here.
	/// </summary>
	public override void _Initialize() => Root.CallDeferred(Node.MethodName.AddChild, new Main { Name = "Main" });
	static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
	static void Press(Key key)
	{
		// The key is pressed and released in the same call, so it is not left held across frames.
		Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true });
		Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = false });
	}
	public override bool _Process(double delta)
	{
		_age += delta;
		try
		{
			_session ??= Root.GetNodeOrNull<GameSession>("Main/Session");
			// The quarter-second grace lets Main build its scene before the first checks run.
			if (_session?.Scenario == null || _age < .25) return false;
			if (_phase == 0)
			{
				Check(_session.BriefingOpen && _session.IsPaused, "Briefing must hold the scenario before the first tick.");
				Check(_session.World.Tick == 0, "The briefing leaked simulation ticks.");
				Capture("briefing");
				Press(Key.Enter); _phase = 1; _age = 0;
			}
			else if (_phase == 1 && _age > .15)
			{
				Check(!_session.BriefingOpen && !_session.IsPaused && _session.Comms.Line != null, "Enter must begin the mission and opening radio.");
				if (CaptureEnabled && !_capturedRadio)
				{
					_session.Comms.Advance();
					_phase = 10; _age = 0;
					return false;
				}
				var flux = _session.LocalPlayer.Flux;
				// Twenty frames of 0.25 seconds give five seconds of play for income to accrue
				// while the radio is open.
				for (var i = 0; i < 20; i++) _session._Process(.25);
				Check(_session.LocalPlayer.Flux > flux, "Opening radio must allow resource income.");
				_session.Paused = true;
				_session.Comms.Play("firing-bay", _session.World.Time, false);
				var tick = _session.World.Tick;
				_session._Process(.25);
				Check(_session.World.Tick == tick, "Blocking comms leaked simulation ticks.");
				var index = _session.Comms.LineIndex;
				Press(Key.Space);
				Check(_session.Comms.LineIndex == index, "Space must not advance transmissions.");
				while (_session.Comms.IsBlocking) _session.Comms.Advance();
				Check(_session.Paused && _session.IsPaused, "Closing comms cleared the manual pause.");
				_session.Paused = false;
				// The trigger fires once World.Time passes the current time plus 0.05, inside the
				// next 0.25-second frame.
				_session.Scenario.Definition.Triggers.Add(new ScenarioTrigger { Id="smoke-block", When={new ScenarioCondition{Kind=ScenarioConditionKind.Elapsed,Seconds=_session.World.Time+.05,SinceStage=false}}, Actions={new ScenarioAction{Kind=ScenarioActionKind.Comms,Conversation="firing-bay"}} });
				tick = _session.World.Tick; _session._Process(.25);
				// The limit of two ticks allows the ticks that run before the trigger fires and
				// pauses the frame.
				Check(_session.Comms.IsBlocking && _session.World.Tick - tick <= 2, "An event-triggered pause must stop the same frame's remaining ticks.");
				_phase = 2; _age = 0;
			}
			else if (_phase == 2 && _age > .9)
			{
				Check(_session.Comms.IsBlocking, "Controlled transition advanced without acknowledgment.");
				Check(Root.FindChild("RadioTransmission", true, false) is Control ui && ui.Size.Y < 210 && ui.GetGlobalRect().End.Y <= Root.GetVisibleRect().End.Y, "Paused transmission must remain compact and fit inside the viewport.");
				if (CaptureEnabled && !_capturedLog) { Capture("transition"); Press(Key.L); _phase = 11; _age = 0; return false; }
				Press(Key.Enter); _phase = 3; _age = 0;
			}
			else if (_phase == 10 && _age > .1) { Capture("radio"); _capturedRadio=true; _phase=1; _age=.2; }
			else if (_phase == 11 && _age > .1)
			{
				Check(Root.FindChild("CommsLog", true, false) is Control { Visible: true }, "L must open the comms log during a transmission.");
				Capture("log"); Press(Key.L); _capturedLog=true;
				while (_session.Comms.IsBlocking) _session.Comms.Advance();
				// Replaying firing-bay gives phase 2 a blocking transmission to check again.
				_session.Comms.Play("firing-bay", _session.World.Time, false);
				_phase = 2; _age = 0;
			}
			else if (_phase == 3 && _age > .1)
			{
				// LineIndex still at 0 shows that the first Enter only finished revealing the
				// current line.
				Check(!_session.Comms.Revealing && _session.Comms.LineIndex == 0, "First Enter should reveal, not skip, the paused line.");
				while (_session.Comms.IsBlocking) _session.Comms.Advance();
				var tick = _session.World.Tick;
				_session.Comms.Play("angle-hint", _session.World.Time, false);
				_session._Process(.25);
				Check(_session.World.Tick > tick && !_session.IsPaused, "Radio should resume gameplay after the controlled transition.");
				GD.Print("CAMPAIGN PRESENTATION SMOKE PASSED: briefing, income, pause ownership, event timing, Enter and Space.");
				// No branch matches phase 4, so later frames do nothing while Quit takes effect.
				Quit(0); _phase = 4;
			}
		}
		catch (Exception error)
		{
			GD.PrintErr("CAMPAIGN PRESENTATION SMOKE FAILED: " + error.Message);
			Quit(1);
		}
		return false;
	}
}
