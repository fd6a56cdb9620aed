/*
 * Turns mouse and keyboard input into camera moves and player commands for the battlefield, and
 * each frame rebuilds the placement ghost and the overlay. Init must run before any other call;
 * the two engine callbacks skip all work until the session reports a match. Input handlers change
 * mode, selection and facing through methods that raise StateChanged. _Process then reads the
 * cursor, and UpdateHover derives HoveredId, GhostTile and Validation from it. UpdateGhostModel
 * and DrawOverlays render from those values. Commands reach the simulation only through
 * _session.Send, after a fresh placement check.
 */
using System;
using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

public partial class PlayerController : Node
{
	/// <summary>
	/// In Placing, PlacingUnitId holds the armed unit id; CancelPlacement returns to Idle and
	/// clears it.
	/// </summary>
	public enum Mode { Idle, Placing }

	public Mode CurrentMode { get; private set; } = Mode.Idle;
	public string PlacingUnitId { get; private set; }
	public Facing PlacingFacing { get; private set; }
	/// <summary>
	/// Zero means nothing is selected; ClearSelection and BeginPlacement reset it to that value.
	/// </summary>
	public int SelectedId { get; private set; }
	public int HoveredId { get; private set; }
	/// <summary>
	/// Top-left tile of the footprint being placed. It is null outside placement mode, when the
	/// cursor misses the ground or leaves the battlefield, and while paused.
	/// </summary>
	public (int X, int Y)? GhostTile { get; private set; }
	/// <summary>
	/// Result of checking GhostTile; UpdateHover sets it to null whenever it is not placing.
	/// </summary>
	public PlacementResult Validation { get; private set; }
	/// <summary>
	/// Cursor position relative to the battlefield rect's top-left corner, refreshed once per
	/// frame; null while the cursor is outside the rect.
	/// </summary>
	public Vector2? MouseInBattlefield { get; private set; }
	/// <summary>
	/// When set, this replaces the viewport's mouse position in _Process.
	/// </summary>
	public Vector2? DebugMouse { set; get; }
	public event Action StateChanged;
	/// <summary>
	/// Carries a message and a success flag; this class only raises it with false, for a rejected
	/// commit.
	/// </summary>
	public event Action<string, bool> Feedback;
	/// <summary>
	/// Raised when Escape has no hook, placement or selection left to cancel.
	/// </summary>
	public event Action EscapeIdle;
	/// <summary>
	/// Returning true stops Escape from also cancelling placement or selection.
	/// </summary>
	public Func<bool> EscapeFirst; // hook so a screen (e.g. build menu) can consume Esc first

	private GameSession _session;
	private BattlefieldView _bf;
	private Control _battleRect;
	/// <summary>
	/// _panning lasts from StartPan until a middle or left release; _spaceHeld turns a left press
	/// into a pan.
	/// </summary>
	private bool _panning, _spaceHeld;
	/// <summary>
	/// Last cursor position, so each motion event pans by the delta since the previous one.
	/// </summary>
	private Vector2 _lastMouse;

	// Lane/LOS geometry for the overlay, rebuilt every frame in DrawOverlays and kept as a
	// member so the list is reused.
	public List<ShotLines.Lane> Lanes { get; } = new List<ShotLines.Lane>();

	// ---- Shift hovering scroll (ramp up / steer / ramp down).
	public static float ShiftScrollDeadZone = 0.08f;
	/// <summary>
	/// Exponent on the distance past the dead zone; a value above 1 keeps speed low just outside
	/// it.
	/// </summary>
	public static float ShiftScrollCurve = 1.8f;
	/// <summary>
	/// Multiplied by the camera distance, so the same cursor offset covers more ground when zoomed
	/// out.
	/// </summary>
	public static float ShiftScrollMaxSpeed = 1.6f;
	/// <summary>
	/// Seconds for the ramp to climb from 0 to 1 while Shift scrolling is active.
	/// </summary>
	public static float ShiftScrollRampUp = 0.50f;
	/// <summary>
	/// Seconds for the ramp to fall back to 0; a third of this value also serves as the release
	/// smoothing time.
	/// </summary>
	public static float ShiftScrollRampDown = 0.15f;
	/// <summary>
	/// Smoothing time constant for the velocity while scrolling is active.
	/// </summary>
	public static float ShiftScrollSteer = 0.08f;
	public bool ShiftScrolling { get; private set; }
	public bool DebugShift { set; get; }
	/// <summary>
	/// Kept in the range 0 to 1 and eased through SmoothStep before it scales the target speed.
	/// </summary>
	private float _scrollRamp;
	private Vector2 _scrollVel;
	private bool _scrollLatched; // a placement click last frame; Shift must release before it counts again

	// ---- ghost (transparent model in world space along ground normal)
	private Node3D _ghostRoot;
	/// <summary>
	/// Unit id the current ghost was built for; the ghost is rebuilt only when the wanted id
	/// differs.
	/// </summary>
	private string _ghostFor;
	private UnitModel _ghostModel;
	/// <summary>
	/// Shared by every ghost mesh, so a change to AlbedoColor recolours the whole ghost at once.
	/// </summary>
	private StandardMaterial3D _ghostMat;

	public void Init(GameSession session, BattlefieldView bf, Control battleRect)
	{
		_session = session;
		_bf = bf;
		_battleRect = battleRect;
	}

	public void Reset()
	{
		CancelPlacement();
		ClearSelection();
	}

	// No commands before the match has started or while the presentation is paused.
	private bool Locked => !_session.World.Started || _session.PresentationPaused;

	/// <summary>
	/// Ignored while locked, while spectating, or for an unknown unit id. Without a facing
	/// argument, the facing from the previous placement carries over.
	/// </summary>
	public void BeginPlacement(string unitId, Facing? facing = null)
	{
		if (Locked || _session.Spectating) return;
		if (!_session.Data.Units.ContainsKey(unitId)) return;
		if (facing.HasValue) PlacingFacing = facing.Value;
		// Re-arming the same unit keeps the current state; only a newly given facing is announced.
		if (CurrentMode == Mode.Placing && PlacingUnitId == unitId)
		{
			if (facing.HasValue) StateChanged?.Invoke();
			return;
		}
		CurrentMode = Mode.Placing;
		PlacingUnitId = unitId;
		// Only a selected enemy structure stays selected when placement starts.
		if (_session.World.GetStructure(SelectedId) is not Structure sel
			|| _session.World.AreAllies(sel.Owner, _session.LocalPlayerId))
			SelectedId = 0;
		StateChanged?.Invoke();
	}

	public void CancelPlacement()
	{
		// Returning early keeps Reset from raising StateChanged when nothing was being placed.
		if (CurrentMode != Mode.Placing) return;
		CurrentMode = Mode.Idle;
		PlacingUnitId = null;
		StateChanged?.Invoke();
	}

	public void RotatePlacement()
	{
		if (Locked || CurrentMode != Mode.Placing || PlacingUnitId == null) return;
		// Non-rotatable units keep their facing; UpdateGhostModel shows them facing North.
		if (!_session.Data.Units[PlacingUnitId].Rotatable) return;
		PlacingFacing = PlacingFacing.RotateCw();
		StateChanged?.Invoke();
	}

	/// <summary>
	/// Returns true only when a command was sent. With keep set, placement mode stays armed for
	/// further placements.
	/// </summary>
	public bool CommitPlacement(bool keep = false)
	{
		if (Locked || CurrentMode != Mode.Placing || PlacingUnitId == null || GhostTile == null) return false;
		var def = _session.Data.Units[PlacingUnitId];
		// The check runs again rather than reusing Validation, so it reflects the world at the
		// moment of the call.
		var r = Placement.Validate(_session.World, _session.LocalPlayerId, def, GhostTile.Value.X, GhostTile.Value.Y);
		if (!r.Ok)
		{
			Feedback?.Invoke(r.PrimaryMessage, false);
			return false;
		}
		_session.Send(new PlaceCommand(_session.LocalPlayerId, PlacingUnitId, GhostTile.Value.X, GhostTile.Value.Y, PlacingFacing));
		if (!keep) CancelPlacement();
		return true;
	}

	public void Select(int structureId)
	{
		// Unlike Highlight, this does nothing while locked.
		if (Locked) return;
		if (CurrentMode == Mode.Placing) CancelPlacement();
		SelectedId = structureId;
		StateChanged?.Invoke();
	}

	// Selects a structure for its detail view even while locked. Leaves placement mode.
	public void Highlight(int structureId)
	{
		if (CurrentMode == Mode.Placing) CancelPlacement();
		SelectedId = structureId;
		StateChanged?.Invoke();
	}

	public void ClearSelection()
	{
		// Skipping the event when nothing is selected avoids redundant StateChanged notifications.
		if (SelectedId == 0) return;
		SelectedId = 0;
		StateChanged?.Invoke();
	}

	public void SwitchPlayer()
	{
		// Disabled while a scenario runs. Otherwise it steps through player indices and wraps
		// around, e.g. with 3 players id 2 becomes (2 + 1) % 3 = 0.
		if (_session.Scenario != null) return;
		var w = _session.World;
		_session.LocalPlayerId = (_session.LocalPlayerId + 1) % w.Players.Count;
		Reset();
		StateChanged?.Invoke();
	}

	public void CenterOnCore()
	{
		var core = _session.World.GetStructure(_session.LocalPlayer.CoreId);
		// Does nothing if the local player's core no longer exists.
		if (core != null) _bf.Rig.CenterOn(new Vector2((float)core.Center.X, (float)core.Center.Y));
	}

	public override void _UnhandledInput(InputEvent e)
	{
		if (_session?.HasMatch != true) return;
		switch (e)
		{
			// This case must stay ahead of the next one, which drops every key release.
			case InputEventKey { Pressed: false } key when key.Keycode == Key.Space:
				_spaceHeld = false;
				return; // KeyUp never reaches the guard below, which would leave pan stuck on
			// Releases and auto-repeat echoes are dropped, so a held key acts once.
			case InputEventKey { Pressed: false } or InputEventKey { Echo: true }:
				return;
			case InputEventKey k: HandleKey(k); break;
			case InputEventMouseButton mb: HandleMouseButton(mb); break;
			case InputEventMouseMotion mm:
				if (_panning)
				{
					// The pixel delta is paired with the rect size, so the drag is measured
					// against the battlefield's on-screen size.
					_bf.Rig.PanPixels(mm.Position - _lastMouse, _battleRect.Size);
					_lastMouse = mm.Position;
					GetViewport().SetInputAsHandled();
				}
				break;
		}
	}

	private void HandleKey(InputEventKey k)
	{
		// While paused only Space and Home work; everything else is locked along with placement.
		if (_session.PresentationPaused && k.Keycode is not (Key.Space or Key.Home)) return;
		switch (k.Keycode)
		{
			case Key.Space: _spaceHeld = true; break;
			case Key.Escape:
				// A hook that consumes Escape takes priority over cancelling placement, then
				// selection, then EscapeIdle.
				if (EscapeFirst?.Invoke() == true) break;
				if (CurrentMode == Mode.Placing) CancelPlacement();
				else if (SelectedId != 0) ClearSelection();
				else EscapeIdle?.Invoke();
				break;
			// Debug control: local play only.
			case Key.Tab:
				// Returning here skips SetInputAsHandled, so Tab passes on to other nodes in
				// networked play.
				if (_session.IsNetworked) return;
				SwitchPlayer();
				break;
			case Key.Home: CenterOnCore(); break;
			case Key.P: _session.TogglePause(); StateChanged?.Invoke(); break;
			case Key.Minus: case Key.KpSubtract: _session.ChangeSpeed(-1); break;
			case Key.Equal: case Key.KpAdd: _session.ChangeSpeed(1); break;
			case Key.R: RotatePlacement(); break;
			// Unlisted keys are left unhandled for other nodes.
			default: return;
		}
		GetViewport().SetInputAsHandled();
	}

	private void HandleMouseButton(InputEventMouseButton mb)
	{
		bool over = OverBattlefield(mb.Position, out var local);
		// Releases are handled before the bounds check, so a pan ends even if the button comes up
		// outside the battlefield.
		if (!mb.Pressed)
		{
			// Left is included because Space plus left-drag also pans.
			if (_panning && (mb.ButtonIndex == MouseButton.Middle || mb.ButtonIndex == MouseButton.Left))
			{
				_panning = false;
				GetViewport().SetInputAsHandled();
			}
			return;
		}
		if (!over) return;
		switch (mb.ButtonIndex)
		{
			case MouseButton.WheelUp: _bf.Rig.ZoomAt(0.88f, local); break;
			// This factor is about 1/0.88, so one wheel step up followed by one step down returns
			// to the same zoom.
			case MouseButton.WheelDown: _bf.Rig.ZoomAt(1.1363636f, local); break;
			case MouseButton.Middle: StartPan(mb.Position); break;
			case MouseButton.Right:
				// While paused, right clicks return without being marked handled.
				if (_session.PresentationPaused) return;
				if (CurrentMode == Mode.Placing) RotatePlacement();
				else ClearSelection();
				break;
			case MouseButton.Left:
				if (_spaceHeld) { StartPan(mb.Position); break; }
				if (_session.PresentationPaused) return;
				if (CurrentMode == Mode.Placing)
				{
					// Hover is recomputed at the click position, so the commit uses the tile under
					// this click rather than last frame's tile.
					UpdateHover(local);
					// Don't let the shift-held commit click also start shift scrolling.
					if (mb.ShiftPressed) _scrollLatched = true;
					CommitPlacement(keep: mb.ShiftPressed);
				}
				else
				{
					UpdateHover(local);
					if (HoveredId != 0) Select(HoveredId);
					else ClearSelection();
				}
				break;
			default: return;
		}
		GetViewport().SetInputAsHandled();
	}

	private void StartPan(Vector2 pos)
	{
		_panning = true;
		_lastMouse = pos;
	}

	private bool OverBattlefield(Vector2 screenPos, out Vector2 local)
	{
		var r = _battleRect.GetGlobalRect();
		// Local is filled in even when the point lies outside the rect; callers check the return
		// value.
		local = screenPos - r.Position;
		return r.HasPoint(screenPos);
	}

	public override void _Process(double delta)
	{
		if (_session?.HasMatch != true) return;
		// A paused presentation still lets the player move the camera.
		PanWithKeys((float)delta);
		// DebugMouse, when set, takes the place of the real cursor.
		Vector2? mouse = DebugMouse ?? GetViewport().GetMousePosition();
		MouseInBattlefield = OverBattlefield(mouse.Value, out var local) ? local : null;
		ShiftScroll((float)delta);
		if (_session.PresentationPaused)
		{
			// No placement ghost or hover while paused.
			if (_ghostRoot != null) _ghostRoot.Visible = false;
			HoveredId = 0;
			GhostTile = null;
			DrawOverlays();
			return;
		}
		if (MouseInBattlefield is Vector2 hoverAt) UpdateHover(hoverAt);
		else { GhostTile = null; HoveredId = 0; }
		// Drops a selection whose structure no longer exists in the world.
		if (SelectedId != 0 && _session.World.GetStructure(SelectedId) == null) ClearSelection();
		// Runs after UpdateHover so the ghost uses this frame's GhostTile and Validation.
		UpdateGhostModel();
		DrawOverlays();
	}

	private void PanWithKeys(float dt)
	{
		// WASD / arrows pan the camera on the ground plane; skip while typing in a text field.
		if (GetViewport().GuiGetFocusOwner() is LineEdit) return;
		Vector2 d = Vector2.Zero;
		if (Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left)) d.X -= 1;
		if (Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right)) d.X += 1;
		if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up)) d.Y -= 1;
		if (Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down)) d.Y += 1;
		// Normalising keeps diagonal panning at the same speed as straight panning.
		if (d != Vector2.Zero) _bf.Rig.PanGround(d.Normalized(), dt);
	}

	// Holding Shift scrolls the view toward the cursor, faster the farther it is from the
	// centre; the speed ramps up while held and eases out after release.
	private void ShiftScroll(float dt)
	{
		bool down = DebugShift || Input.IsKeyPressed(Key.Shift);
		// Releasing Shift clears the latch set by a Shift-click placement.
		if (!down) _scrollLatched = false; // the next Shift-hold scrolls again
		ShiftScrolling = down && !_scrollLatched && !_panning && MouseInBattlefield != null;
		Vector2 want = Vector2.Zero;
		if (ShiftScrolling && MouseInBattlefield is Vector2 m)
		{
			var half = _battleRect.Size * 0.5f;
			// The offset is scaled so each rect edge sits at ±1 on its axis. The Max(1) guards
			// keep a zero-size rect from causing a division by zero.
			var d = (m - half) / new Vector2(Mathf.Max(1f, half.X), Mathf.Max(1f, half.Y));
			// Example: cursor at three quarters width, centred vertically, gives d=(0.5,0) and
			// t=(0.5-0.08)/0.92≈0.457. Then t^1.8≈0.244, so want≈0.39×Distance per second to the
			// right.
			float t = Mathf.Clamp((Mathf.Min(1f, d.Length()) - ShiftScrollDeadZone) / (1f - ShiftScrollDeadZone), 0f, 1f);
			// Speed scales with the camera distance.
			if (t > 0) want = d.Normalized() * Mathf.Pow(t, ShiftScrollCurve) * ShiftScrollMaxSpeed * _bf.Rig.Distance;
		}
		bool holding = want != Vector2.Zero;
		// With the defaults the ramp fills in 0.5 s of holding and empties in 0.15 s after
		// release. The 0.001 floor prevents division by zero.
		_scrollRamp = holding ? Mathf.Min(1f, _scrollRamp + dt / Mathf.Max(0.001f, ShiftScrollRampUp))
							  : Mathf.Max(0f, _scrollRamp - dt / Mathf.Max(0.001f, ShiftScrollRampDown));
		want *= Mathf.SmoothStep(0f, 1f, _scrollRamp);
		float steer = holding ? ShiftScrollSteer : ShiftScrollRampDown / 3f;
		// This smoothing does not depend on frame rate. At 60 fps with steer 0.08, the fraction is
		// 1-exp(-0.208)≈0.19 of the gap per frame; after release, steer is 0.05.
		_scrollVel = _scrollVel.Lerp(want, 1f - Mathf.Exp(-dt / Mathf.Max(0.001f, steer)));
		// Snapping a tiny velocity to zero stops an endless slow drift.
		if (_scrollVel.LengthSquared() < 0.0001f) { _scrollVel = Vector2.Zero; return; }
		_bf.Rig.PanBy(_scrollVel * dt);
	}

	private void UpdateHover(Vector2 local)
	{
		var w = _session.World;
		if (_bf.Rig.ScreenToGround(local, 0f) is not Vector3 g)
		{
			GhostTile = null;
			HoveredId = 0;
			return;
		}
		// The ground hit at height 0 is floored to the hovered tile; Z maps to the tile's Y.
		int tx = Mathf.FloorToInt(g.X), ty = Mathf.FloorToInt(g.Z);
		HoveredId = w.StructureAt(tx, ty)?.Id ?? 0;

		if (CurrentMode == Mode.Placing && PlacingUnitId != null)
		{
			var def = w.Data.Units[PlacingUnitId];
			int fp = def.Footprint;
			// This centres the footprint on the cursor. Footprint 3 at x=5.3 gives
			// floor(5.3-1.5+0.5)=4, covering tiles 4 to 6. Footprint 2 gives floor(4.8)=4,
			// covering tiles 4 and 5.
			int gx = Mathf.FloorToInt(g.X - fp * 0.5f + 0.5f);
			int gy = Mathf.FloorToInt(g.Z - fp * 0.5f + 0.5f);
			// A resource-node build snaps onto the node under the cursor.
			if (def.Role == InfraRole.Nodejack)
			{
				var node = w.NodeAtTile(tx, ty);
				// The node's X and Y become the top-left tile, replacing the cursor-centred guess.
				if (node != null) { gx = node.X; gy = node.Y; }
			}
			GhostTile = (gx, gy);
			Validation = Placement.Validate(w, _session.LocalPlayerId, def, gx, gy);
		}
		else
		{
			GhostTile = null;
			Validation = null;
		}
	}

	// Transparent ghost of the structure being placed, tinted by validity, set in the world
	// (not a UI texture).
	private void UpdateGhostModel()
	{
		var w = _session.World;
		string want = CurrentMode == Mode.Placing ? PlacingUnitId : null;
		if (want != _ghostFor)
		{
			// The old ghost is freed before a new one is built, including when placement ends and
			// want is null.
			_ghostRoot?.QueueFree();
			_ghostRoot = null;
			_ghostModel = null;
			_ghostFor = want;
			if (want != null)
			{
				var tint = Palette.Player(_session.LocalPlayer.ColorIndex);
				_ghostModel = ModelFactory.CreateUnit(w.Data.Units[want], tint);
				_ghostMat = new StandardMaterial3D
				{
					ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
					Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
					AlbedoColor = new Color(tint, 0.45f),
				};
				foreach (var mesh in _ghostModel.Meshes)
				{
					mesh.MaterialOverride = _ghostMat;
					mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				}
				_ghostRoot = new Node3D { Name = "PlacementGhost" };
				_ghostRoot.AddChild(_ghostModel.Root);
				_bf.AddChild(_ghostRoot);
			}
		}

		// When nothing is being placed, the early rebuild has already removed the ghost.
		if (_ghostRoot == null || _ghostModel == null || PlacingUnitId == null) return;
		if (GhostTile is not (int gx, int gy)) { _ghostRoot.Visible = false; return; }

		var def = w.Data.Units[PlacingUnitId];
		_ghostRoot.Visible = true;
		var c = Influence.FootprintCenter(gx, gy, def.Footprint);
		// The ghost is centred on the footprint and lifted slightly above the ground.
		_ghostRoot.Position = new Vector3((float)c.X, 0.02f, (float)c.Y);
		_ghostModel.Root.Rotation = new Vector3(0, EntityLayer.FacingYaw(def.Rotatable ? PlacingFacing : Facing.North), 0);
		// The tint is recomputed every frame: the lightened player colour when valid, otherwise
		// Palette.Invalid.
		var tintNow = Validation?.Ok == true
			? Palette.Player(_session.LocalPlayer.ColorIndex).Lightened(0.20f)
			: Palette.Invalid;
		_ghostMat.AlbedoColor = new Color(tintNow, 0.45f);
	}

	private void DrawOverlays()
	{
		var w = _session.World;
		var o = _bf.Overlay;
		var player = _session.LocalPlayer;
		var playerColor = Palette.Player(player.ColorIndex);
		// Begin and End bracket every draw call; Lanes is also rebuilt from empty each frame.
		o.Begin();

		if (_session.Scenario is not null)
			foreach (var marker in _session.Scenario.Markers)
			{
				var point = marker.Definition.Point;
				var colour = marker.Definition.Warning ? Palette.Invalid : Palette.Flux;
				o.Disc(point.Center, marker.Definition.Radius, new Color(colour, 0.08f));
				o.Circle(point.Center, marker.Definition.Radius, 0.16f, new Color(colour, 0.85f), dashed: marker.Definition.Warning);
			}

		Lanes.Clear();
		ShotLines.Target? placingExtra = null; // the footprint about to be placed, for the lane scan
		if (CurrentMode == Mode.Placing && PlacingUnitId != null)
		{
			var def = w.Data.Units[PlacingUnitId];

			// Influence ranges of completed structures that count for the local player.
			if (def.Requires.Count > 0)
				foreach (var s in w.Structures)
					if (!s.Dead && s.Completed && Influence.SourceType(s) is { } st
						&& Influence.CountsFor(w, s, player.Id))
					{
						var c = Palette.InfluenceColor(st);
						double rd = w.Data.Tiles(s.Def.InfluenceRange);
						o.Disc(s.Center, rd, new Color(c, 0.012f));
						o.Circle(s.Center, rd, 0.12f, new Color(c, 0.45f), dashed: true);
					}

			if (def.Role == InfraRole.Nodejack)
				foreach (var node in w.Nodes)
					if (!node.Removed && node.NodejackId == 0) o.RectOutline(node.Rect, 0.12f, new Color(Palette.Flux, 0.8f));

			if (GhostTile is var (tx, ty))
			{
				bool valid = Validation?.Ok == true;
				for (int dy = 0; dy < def.Footprint; dy++)
					for (int dx = 0; dx < def.Footprint; dx++)
					{
						int gx = tx + dx, gy = ty + dy;
						bool land = w.Map.IsLand(gx, gy);
						// Tiles that are not land are drawn fainter, in both the valid and invalid
						// tints.
						var tint = valid
							? new Color(Palette.Valid, land ? 0.30f : 0.15f)
							: new Color(Palette.Invalid, land ? 0.35f : 0.18f);
						// Each cell is inset by 0.04 so neighbouring cells stay visually separate.
						o.FillRect(new RectD(gx + 0.04, gy + 0.04, gx + 0.96, gy + 0.96), tint, 0.01f);
					}

				var r = new RectD(tx, ty, tx + def.Footprint, ty + def.Footprint);
				o.RectOutline(r, 0.10f, valid ? Palette.Valid : Palette.Invalid);
				o.UnitGeometry(w.Data, def, tx, ty, PlacingFacing, tint: playerColor.Lightened(0.25f));
				Lanes.AddRange(ShotLines.Compute(w.Data, def, Influence.FootprintCenter(tx, ty, def.Footprint), PlacingFacing,
					ShotLines.TargetsFor(w, player.Team, excludeId: 0), tint: playerColor.Lightened(0.60f)));
				// Id -1 marks the footprint being placed as an extra target. It is only added to
				// the target scan of a non-allied selection, the one kind BeginPlacement keeps
				// selected.
				placingExtra = new ShotLines.Target(-1, r);

				if (def.Category == UnitCategory.Core)
				{
					var c = Influence.FootprintCenter(tx, ty, def.Footprint);
					o.IslandOutline(w.Map, w.Map.Island((int)c.X, (int)c.Y), new Color(playerColor, 0.9f));
				}
			}
		}

		var sel = w.GetStructure(SelectedId);
		if (sel != null)
		{
			var c = Palette.Player(w.PlayerById(sel.Owner).ColorIndex);
			o.RectOutline(sel.Rect, 0.16f, new Color(1f, 1f, 1f, 0.9f));
			o.RectOutline(new RectD(sel.X - 0.15, sel.Y - 0.15, sel.X + sel.Size + 0.15, sel.Y + sel.Size + 0.15), 0.08f, c);
			o.UnitGeometry(w.Data, sel.Def, sel.X, sel.Y, sel.Facing, tint: c.Lightened(0.25f));
			Lanes.AddRange(ShotLines.Compute(w.Data, sel.Def, sel.Center, sel.Facing,
				ShotLines.TargetsFor(w, sel.Team, sel.Id, w.AreAllies(sel.Owner, player.Id) ? null : placingExtra), tint: c.Lightened(0.60f)));

			// A selected Core shows the outline of its island.
			if (sel.Def.Category == UnitCategory.Core)
				o.IslandOutline(w.Map, w.Map.Island((int)sel.Center.X, (int)sel.Center.Y), new Color(c, 0.85f));

			// Line to what the selected structure is currently targeting.
			if (!sel.Target.IsNone && sel.Def.Weapon?.Geometry != Geometry.Omni)
			{
				// The target position comes from the flyer or structure it names; it is null if
				// that entity no longer exists, and then no line is drawn.
				V2? at = sel.Target.IsFlyer
					? w.GetFlyer(sel.Target.Id) is { } fl ? fl.Pos : null
					: w.GetStructure(sel.Target.Id) is { } ts ? ts.Center : null;
				if (at is { } target)
					o.Line(sel.Center, target, 0.10f, new Color(1f, 0.35f, 0.30f, 0.9f), 0.03f);
			}
		}

		// The hover outline appears only in Idle and never on the selected structure.
		if (HoveredId != 0 && HoveredId != SelectedId && CurrentMode == Mode.Idle)
		{
			var h = w.GetStructure(HoveredId);
			if (h != null) o.RectOutline(h.Rect, 0.08f, new Color(1f, 1f, 1f, 0.45f));
		}

		o.End();
	}
}
