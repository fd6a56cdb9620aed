/*
 * Runs a headless client smoke test for the paused dialogue state. It adds Main, waits for its
 * Session node, and presses Enter to start. It then runs a queue of steps, one per process tick,
 * spaced at least 0.2 seconds apart. Most steps inject synthetic input and leave the assertion to
 * the following step. While a match exists, every tick also checks that presentation stays paused
 * and the world tick is frozen. Any exception prints and quits with code 1; the last step frees
 * Main and triggers a garbage-collected quit.
 */
using System.Linq;
using Seldera.Client;
using Seldera.Sim;
using Godot;

/// <summary>Headless client-only smoke: dialogue freezing plus desktop navigation without any bot input.</summary>
public partial class PausedDialogueInputSmoke : SceneTree
{
	/// <summary>
	/// Ordered steps that _Process runs by index; a step's effects are only checked after the
	/// spacing delay has elapsed.
	/// </summary>
	private readonly System.Collections.Generic.List<System.Action> _checks = new();
	private GameSession _session;
	private int _step;
	/// <summary>
	/// Total seconds since start; it drives the 20-second timeout and the initial 0.4-second wait.
	/// </summary>
	private double _age;
	/// <summary>
	/// Seconds since the last step; it is reset after each step and after Enter, so steps are
	/// spaced by 0.2 seconds and the final quit by 0.4.
	/// </summary>
	private double _delay;
	/// <summary>
	/// World tick recorded when the steps are prepared; any later difference means the simulation
	/// advanced during dialogue.
	/// </summary>
	private long _tick;
	private bool _begun;
	/// <summary>
	/// Set only by the last step, after which _Process stops running steps and just waits to quit.
	/// </summary>
	private bool _finishing;

	/// <summary>
	/// Main is added deferred, so _Process polls for Main/Session instead of assuming it exists.
	/// </summary>
	public override void _Initialize() =>
		Root.CallDeferred(Node.MethodName.AddChild, new Main { Name = "Main" });

	/// <summary>
	/// Failures throw, so the catch in _Process turns any failed check into exit code 1.
	/// </summary>
	private static void Check(bool condition, string message)
	{
		if (!condition)
			throw new System.InvalidOperationException(message);
	}

	/// <summary>
	/// Recursive depth-first walk that yields each node before its own children.
	/// </summary>
	private static System.Collections.Generic.IEnumerable<Node> Descendants(Node node)
	{
		foreach (var child in node.GetChildren())
		{
			yield return child;
			foreach (var descendant in Descendants(child))
				yield return descendant;
		}
	}

	/// <summary>
	/// Ids of orphan nodes that are Labels; comparing later snapshots to this one detects labels
	/// created but never parented.
	/// </summary>
	private static System.Collections.Generic.HashSet<ulong> OrphanLabels() =>
		System.Linq.Enumerable.Where(
			Node.GetOrphanNodeIds().Select(id => (ulong)id),
			id => GodotObject.InstanceFromId(id) is Label).ToHashSet();

	private static void KeyEvent(Key key, bool pressed) =>
		Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed });

	/// <summary>
	/// Sends a release right after the press so no key is left held for later steps.
	/// </summary>
	private static void Press(Key key)
	{
		KeyEvent(key, true);
		KeyEvent(key, false);
	}

	private static void Mouse(MouseButton button, Vector2 point, bool pressed) =>
		Input.ParseInputEvent(new InputEventMouseButton
		{
			ButtonIndex = button,
			Position = point,
			GlobalPosition = point,
			Pressed = pressed,
		});

	private static void Motion(Vector2 point, Vector2 relative = default) =>
		Input.ParseInputEvent(new InputEventMouseMotion { Position = point, GlobalPosition = point, Relative = relative });

	/// <summary>
	/// Moves the pointer onto the button's center before pressing, so the click lands where a real
	/// cursor would.
	/// </summary>
	private static void Click(Button button)
	{
		var rect = button.GetGlobalRect();
		var point = rect.GetCenter();
		Motion(point);
		Mouse(MouseButton.Left, point, true);
		Mouse(MouseButton.Left, point, false);
	}

	private void Capture(string name)
	{
		// The headless display server renders nothing, so there is no frame worth saving.
		if (DisplayServer.GetName() == "headless")
			return;
		using var image = Root.GetTexture().GetImage();
		image.SavePng("res://screenshots/campaign/paused-" + name + ".png");
	}

	private void PrepareChecks()
	{
		var hud = (Hud)Root.FindChild("Hud", true, false);
		var pc = Root.GetNode<PlayerController>("Main/Controller");
		var rig = hud.Battlefield.Rig;
		// Single throws on zero or several matches, so a missing, hidden or duplicated button
		// fails the smoke.
		var menu = Descendants(hud).OfType<Button>().Single(b => b.Text == "Menu" && b.IsVisibleInTree());
		var stats = Descendants(hud).OfType<Button>().Single(b => b.Text == "Stats" && b.IsVisibleInTree());
		var resume = Descendants(hud).OfType<Button>().Single(b => b.Text == "Resume" && b.IsVisibleInTree());
		var dialog = System.Linq.Enumerable.Single(
			System.Linq.Enumerable.OfType<ConfirmationDialog>(Descendants(Root)),
			d => d.Title == "Leave match");
		var rect = hud.BattleContainer.GetGlobalRect();
		// The probe point sits at 70% of the container's width and half its height. A container at
		// (0,0) sized 1000x600 gives (700,300), and moved is then (745,325).
		var point = rect.Position + rect.Size * new Vector2(0.7f, 0.5f);
		var moved = point + new Vector2(45, 25);
		Vector2 before = default;
		var distance = 0f;
		var selected = 0;
		var orphanLabels = OrphanLabels();
		_tick = _session.World.Tick;

		Check(_session.PresentationPaused && stats.Disabled && resume.Disabled, "Dialogue must pause play and disable Stats/Resume.");
		Check(_session.Comms.Line.Text == "Meridian Freight Exchange has requested our services again.", "Hardpoint skipped its opening briefing.");

		_session.Comms.Advance();
		// Fixed zoom and a centered focus give the pan and zoom steps the same starting view on
		// every run.
		rig.SetDistance(60);
		rig.CenterOn(new Vector2(_session.World.Map.Width * 0.5f, _session.World.Map.Height * 0.5f));
		DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath("res://screenshots/campaign"));

		void CheckNoLeakedLabels() => Check(OrphanLabels().IsSubsetOf(orphanLabels), "Inspector leaked an unparented label.");

		// Wheel up then wheel down must return to the recorded distance within 0.01, proving both
		// directions work while paused.
		_checks.Add(() =>
		{
			distance = rig.Distance;
			Mouse(MouseButton.WheelUp, point, true);
			Mouse(MouseButton.WheelUp, point, false);
		});
		_checks.Add(() =>
		{
			Check(rig.Distance < distance, "Wheel zoom-in was blocked.");
			Mouse(MouseButton.WheelDown, point, true);
			Mouse(MouseButton.WheelDown, point, false);
		});
		_checks.Add(() =>
		{
			Check(Mathf.Abs(rig.Distance - distance) < 0.01f, "Wheel zoom-out was blocked.");
			before = rig.Focus;
			Mouse(MouseButton.Middle, point, true);
		});
		// Relative carries the drag delta that the held middle button turns into a pan.
		_checks.Add(() => Motion(moved, moved - point));
		_checks.Add(() =>
		{
			Check(rig.Focus.DistanceTo(before) > 0.1f, "Middle-drag pan was blocked or cleared between frames.");
			Mouse(MouseButton.Middle, moved, false);
			before = rig.Focus;
			KeyEvent(Key.Space, true);
			Mouse(MouseButton.Left, point, true);
		});
		_checks.Add(() => Motion(moved, moved - point));
		_checks.Add(() =>
		{
			Check(rig.Focus.DistanceTo(before) > 0.1f, "Space-drag pan was blocked.");
			Mouse(MouseButton.Left, moved, false);
			KeyEvent(Key.Space, false);
			before = rig.Focus;
			KeyEvent(Key.D, true);
		});
		_checks.Add(() =>
		{
			Check(rig.Focus.DistanceTo(before) > 0.1f, "Keyboard pan was blocked.");
			KeyEvent(Key.D, false);
			before = rig.Focus;
			// With DebugMouse set and Shift held, the next step expects the focus to move.
			pc.DebugMouse = point;
			KeyEvent(Key.Shift, true);
		});
		_checks.Add(() =>
		{
			Check(rig.Focus.DistanceTo(before) > 0.1f, "Shift-scroll was blocked.");
			KeyEvent(Key.Shift, false);
			pc.DebugMouse = null;
		});
		// The following step expects Home to center the focus exactly on the local player's core.
		_checks.Add(() => Press(Key.Home));
		_checks.Add(() =>
		{
			var core = _session.World.GetStructure(_session.LocalPlayer.CoreId);
			Check(rig.Focus.DistanceTo(new Vector2((float)core.Center.X, (float)core.Center.Y)) < 0.01f, "Home was blocked.");
			// Selects the core, then tries clicks, R and a placement; the next step asserts that
			// selection and mode are unchanged.
			pc.Highlight(core.Id);
			selected = pc.SelectedId;
			Mouse(MouseButton.Left, point, true);
			Mouse(MouseButton.Left, point, false);
			Mouse(MouseButton.Right, point, true);
			Mouse(MouseButton.Right, point, false);
			Press(Key.R);
			pc.BeginPlacement("air_relay");
			Check(!pc.CommitPlacement(), "Placement must remain blocked during dialogue.");
		});
		_checks.Add(() =>
		{
			Check(pc.SelectedId == selected && pc.CurrentMode == PlayerController.Mode.Idle, "Gameplay input changed selection/placement during dialogue.");
			CheckNoLeakedLabels();
			Check(_session.Comms.LineIndex == 0, "Navigation advanced the dialogue.");
			Capture("opening");
		});

		// Selects the first live structure with a weapon so the next step can inspect its status
		// label.
		_checks.Add(() =>
			pc.Highlight(_session.World.Structures.First(s => !s.Dead && s.Def.Weapon != null).Id));
		_checks.Add(() =>
		{
			CheckNoLeakedLabels();
			Check(Descendants(hud.Side).OfType<Label>().Any(l =>
				l.IsVisibleInTree() &&
				(l.Text.StartsWith("Target:") || l.Text == "Not firing yet" || l.Text == "No target in range"
					|| l.Text == "Waiting for a target" || l.Text.StartsWith("Next launch in"))),
				"Weapon inspector lost its target/status label.");
			// Restores the earlier selection before the menu steps.
			pc.Highlight(selected);
		});
		_checks.Add(() =>
		{
			CheckNoLeakedLabels();
			Click(menu);
		});
		_checks.Add(() =>
		{
			Check(dialog.Visible, "Menu could not open the leave confirmation during dialogue.");
			Capture("menu");
			dialog.Hide();
			// For each briefing line, calls Advance twice while the text is still revealing and
			// once otherwise, skipping to the deployment line.
			foreach (var line in _session.Scenario.Definition.Presentation.Dialogues["briefing"].Lines)
			{
				if (_session.Comms.Revealing)
					_session.Comms.Advance();
				_session.Comms.Advance();
			}
			Check(_session.Comms.IsBlocking && _session.Comms.Line.Text == "Terminal's still intact. That's good.",
				"Deployment must follow the entire opening briefing.");
		});
		_checks.Add(() =>
		{
			CheckNoLeakedLabels();
			Click(menu);
		});
		_checks.Add(() =>
		{
			Check(dialog.Visible, "Menu failed during the deployment dialogue.");
			// Emits Confirmed directly instead of clicking the dialog's OK button.
			dialog.EmitSignal(AcceptDialog.SignalName.Confirmed);
			dialog.Hide();
		});
		_checks.Add(() =>
		{
			Check(!_session.HasMatch, "Confirming Leave must exit the mission.");
			GD.Print("Paused dialogue input smoke passed: Menu/exit, camera controls, gameplay lock, frozen simulation, Hardpoint briefing order and inspector label ownership/weapon status.");
			// Clearing the queue and setting _finishing stop any further steps.
			Root.GetNode("Main").QueueFree();
			_checks.Clear();
			_session = null;
			_finishing = true;
		});
	}

	public override bool _Process(double delta)
	{
		_age += delta;
		_delay += delta;
		try
		{
			if (_finishing)
			{
				// The 0.4-second wait lets the freed Main leave the tree before finalizers run and
				// the process exits.
				if (_delay > 0.4)
				{
					System.GC.Collect();
					System.GC.WaitForPendingFinalizers();
					Quit();
				}
				return false;
			}
			if (_age > 20)
				throw new System.InvalidOperationException("Paused-dialogue input smoke timed out.");
			// Polled every tick until Main/Session exists.
			_session ??= Root.GetNodeOrNull<GameSession>("Main/Session");
			if (_session == null || _age < 0.4)
				return false;
			// Enter is pressed only once to begin the mission; the steps start 0.2 seconds later.
			if (!_begun)
			{
				Press(Key.Enter);
				_begun = true;
				_delay = 0;
				return false;
			}
			if (_delay < 0.2)
				return false;
			// The queue is empty only before the first preparation, because the final step sets
			// _finishing before clearing it.
			if (_checks.Count == 0)
				PrepareChecks();
			// After leaving there is no match, so the freeze check is skipped.
			if (_session.HasMatch)
				Check(_session.PresentationPaused && _session.World.Tick == _tick,
					"Camera/menu input resumed the simulation.");
			_checks[_step++]();
			_delay = 0;
		}
		catch (System.Exception e)
		{
			GD.PrintErr(e);
			Quit(1);
		}
		return false;
	}
}
