/*
 * Draws a 2D layer over the 3D battlefield and redraws it every frame. Sim points are projected
 * through the rig's Camera3D, with sim X on 3D X and sim Y on 3D Z, and points behind the camera
 * are skipped. Init must supply session, controller and rig; until then, and while the session has
 * no match, _Draw does nothing. Pending placements and shot lanes are drawn first, then the
 * objective marker, structure warnings and bars, damaged flyer bars and the shift-scroll
 * indicator, so later items paint on top.
 */
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

/// <summary>Screen-space overlay drawn ON TOP of the 3D scene (world projected through the Camera3D).
/// Health/build/spin-up bars over structures and damaged flyers, scenario warnings, the objective marker,
/// building-footprint previews, shot lines and the shift-scroll indicator. Mouse-ignored.</summary>
public partial class WorldOverlay2D : Control
{
    private GameSession _session;
    private PlayerController _pc;
    private CameraRig _rig;

    public void Init(GameSession session, PlayerController pc, CameraRig rig)
    {
        _session = session; _pc = pc; _rig = rig;
        // Ignoring the mouse lets clicks and hovers fall through to the battlefield underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
    }

    /// <summary>
    /// Projected positions change whenever the camera or units move, so the overlay is rebuilt each
    /// frame.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();

    public override void _Draw()
    {
        if (_session?.HasMatch != true || _rig == null || _pc == null) return;
        World w = _session.World;
        Camera3D cam = _rig.Camera;
        Vector2 screen = Size;

        DrawPending(w, cam);
        DrawShotLines(cam);

        // Hidden while the briefing is open; drawn as a 14 px diamond 30 px above the marker
        // projected at height 1.5, with the first vertex repeated to close it.
        if (!_session.BriefingOpen && _session.ObjectiveMarker is { } mk)
        {
            Vector3 mp = new(mk.X, 1.5f, mk.Y);
            if (!cam.IsPositionBehind(mp))
            {
                Vector2 s = cam.UnprojectPosition(mp) + new Vector2(0f, -30f);
                Color c = new(0.6f, 0.9f, 1f, 0.8f);
                DrawPolyline(new[] { s + new Vector2(0, -7), s + new Vector2(7, 0), s + new Vector2(0, 7), s + new Vector2(-7, 0), s + new Vector2(0, -7) }, c, 2f, true);
            }
        }

        foreach (Structure s in w.Structures)
        {
            if (s.Dead) continue;
            V2 c = s.Center;
            // Culling uses the structure's centre X on the front edge of its footprint (Y - 0.25)
            // at ground level.
            Vector3 wp = new((float)c.X, 0f, s.Y - 0.25f);
            if (cam.IsPositionBehind(wp)) continue;
            // The bar spans the footprint inset 0.2 on each side; for Size 2 that is 1.6 world
            // units, and pxWidth never drops below 14 px.
            Vector2 sr = cam.UnprojectPosition(new Vector3(s.X + 0.2f, 0f, s.Y - 0.25f));
            Vector2 se = cam.UnprojectPosition(new Vector3(s.X + s.Size - 0.2f, 0f, s.Y - 0.25f));
            float pxWidth = Mathf.Max(14f, se.X - sr.X);
            // Skips bars whose ends fall outside the overlay by more than 50 px horizontally or 20
            // px vertically.
            if (se.X < -50 || sr.X > screen.X + 50 || sr.Y < -20 || sr.Y > screen.Y + 20) continue;
            Vector2 bar = new(sr.X, sr.Y - 4f);
            Color col = Palette.Player(w.PlayerById(s.Owner).ColorIndex);
            bool selected = s.Id == _pc.SelectedId || s.Id == _pc.HoveredId;

            if (w.ScenarioPolicy?.WarningUnits?.Contains(s.Id) ?? false)
            {
                // Alpha pulses between 0.35 and 0.85; the ring radius is at least 18 px or 85% of
                // the bar width.
                float pulse = 0.6f + 0.25f * Mathf.Sin(Time.GetTicksMsec() * 0.004f);
                Color warn = new(1f, 0.38f, 0.12f, pulse);
                Vector2 ground = cam.UnprojectPosition(new Vector3((float)c.X, 0.5f, (float)c.Y));
                DrawArc(ground, Mathf.Max(18f, pxWidth * 0.85f), 0f, Mathf.Tau, 48, warn, 3f, true);
                DrawString(ThemeDB.FallbackFont, bar + new Vector2(-30f, -10f), "OVERCHARGED", HorizontalAlignment.Left, -1, 13, warn);
            }

            // A constructing structure shows only build progress in a lightened owner colour, and
            // its health and spin-up bars are skipped.
            if (s.State == StructureState.Constructing)
            {
                Bar(bar, pxWidth, (float)s.BuildProgress, col.Lightened(0.2f), 4f);
                continue;
            }
            float hp = (float)(s.Hp / s.MaxHp);
            bool isCore = s.Def.Category == UnitCategory.Core;
            // Health counts as full at 99.9% or above. The bar appears when health is below that,
            // or the structure is selected, hovered or a core.
            if (hp < 0.999f || selected || isCore)
            {
                if (!selected && !isCore && _rig.Distance > 110f) continue;  // cull ambient fleets when zoomed far out
                // Three bands: above 0.6, above 0.3, else lowest; hp 0.45 takes the middle colour.
                Color hpCol = hp > 0.6f ? new Color("5fe07a") : hp > 0.3f ? new Color("f0c541") : new Color("ff4a4a");
                Bar(bar, pxWidth, hp, hpCol, isCore ? 6f : 4f, col);
            }
            if (s.State == StructureState.SpinUp)
            {
                // Fraction of spin-up elapsed, with the denominator floored at 0.01 against a zero
                // spin-up time; SpinUp 4 with 1 left gives 0.75. The bar sits 6 px under the
                // health bar.
                float frac = 1f - (float)(s.SpinUpLeft / System.Math.Max(0.01, w.Data.SpinUp(s.Def)));
                Bar(bar + new Vector2(0f, 6f), pxWidth, frac, new Color("ffb347"), 3f);
            }
        }

        foreach (Flyer f in w.Flyers)
        {
            // Only damaged, living flyers get a bar: 20 px wide, centred 0.8 above their altitude.
            if (f.Dead || f.Hp >= f.MaxHp) continue;
            Vector3 wp = new((float)f.Pos.X, EntityLayer.FlyerAltitude(f.Def) + 0.8f, (float)f.Pos.Y);
            if (cam.IsPositionBehind(wp)) continue;
            Vector2 sp = cam.UnprojectPosition(wp);
            Bar(sp - new Vector2(10f, 0f), 20f, (float)(f.Hp / f.MaxHp), new Color("ff8a6a"), 3f);
        }

        if (_pc.ShiftScrolling && _pc.MouseInBattlefield is { } mouse)
            ShiftScrollIndicator(mouse);
    }

    private void ShiftScrollIndicator(Vector2 mouse)
    {
        // Draws an ellipse whose radii are the dead-zone fraction of half the overlay; a 0.2 dead
        // zone on 1280×720 gives radii 128 and 72.
        Vector2 center = Size * 0.5f;
        Color lineColor = new(1, 1, 1, 0.35f);
        float deadZone = PlayerController.ShiftScrollDeadZone;
        Vector2 ringRadius = new(center.X * deadZone, center.Y * deadZone);
        const int segments = 40;
        Vector2[] ringPoints = new Vector2[segments + 1];
        // Runs to segments inclusive, so the last point equals the first and closes the ring.
        for (int i = 0; i <= segments; i++)
        {
            float angle = Mathf.Tau * i / segments;
            ringPoints[i] = center + new Vector2(Mathf.Cos(angle) * ringRadius.X, Mathf.Sin(angle) * ringRadius.Y);
        }
        DrawPolyline(ringPoints, lineColor, 1.5f, true);

        DrawLine(center - new Vector2(6f, 0f), center + new Vector2(6f, 0f), lineColor, 1.5f);
        DrawLine(center - new Vector2(0f, 6f), center + new Vector2(0f, 6f), lineColor, 1.5f);

        Vector2 offset = mouse - center;
        // The comparison uses 70% of the radius vector's diagonal length, not the ellipse edge in
        // the mouse's direction.
        if (offset.Length() > ringRadius.Length() * 0.7f)
            DrawLine(center, mouse, new Color(1, 1, 1, 0.18f), 2f, true);
    }

    private void DrawShotLines(Camera3D cam)
    {
        Color shadow = new(0, 0, 0, 0.55f);
        Color defenceWarning = ShotLines.HitColor;
        foreach (ShotLines.Lane l in _pc.Lanes)
        {
            // A lane with no hit gets a solid line ending in a crossbar 0.8 world units wide. A
            // lane with a hit is solid up to the hit. Past the hit it is dashed at half alpha, or
            // solid at 0.9 alpha if it pierces. Hit rectangles are outlined and an X marks the hit
            // point.
            V2 dir = (l.End - l.From).Normalized();
            V2 edge = new V2(-dir.Y, dir.X) * 0.4;
            if (l.Hit is not { } hit)
            {
                Line(l.From, l.End, l.Tint, 2.5f, false);
                Line(l.End + edge, l.End - edge, l.Tint, 2.5f, false);
                continue;
            }
            Line(l.From, hit, l.Tint, 2.5f);
            Line(hit, l.End, new Color(l.Tint, l.Pierce ? 0.9f : 0.5f), 1.5f, dashed: !l.Pierce);
            foreach (RectD rect in l.HitRects) HitRect(rect, defenceWarning, 3f);
            if (Scr(hit) is { } mark)
            {
                DrawLine(mark + new Vector2(-6, -6), mark + new Vector2(6, 6), defenceWarning, 3f, true);
                DrawLine(mark + new Vector2(-6, 6), mark + new Vector2(6, -6), defenceWarning, 3f, true);
            }
        }

        Vector2? Scr(V2 p)
        {
            // Projects a sim point lifted to height 0.05, returning null if it is behind the
            // camera.
            Vector3 wp = new((float)p.X, 0.05f, (float)p.Y);
            return cam.IsPositionBehind(wp) ? null : cam.UnprojectPosition(wp);
        }

        void Line(V2 a, V2 b, Color col, float width, bool dashed = false)
        {
            if (Scr(a) is not { } s) return;
            if (Scr(b) is not { } e) return;
            // Each line is drawn twice: a wider dark shadow, then the colour. The line is skipped
            // entirely if either end is behind the camera.
            if (dashed) { DrawDashedLine(s, e, shadow, width + 2f, 7f); DrawDashedLine(s, e, col, width, 7f); }
            else { DrawLine(s, e, shadow, width + 2f, true); DrawLine(s, e, col, width, true); }
        }

        void HitRect(RectD r, Color col, float width)
        {
            V2[] corners = { new(r.X0, r.Y0), new(r.X1, r.Y0), new(r.X1, r.Y1), new(r.X0, r.Y1), new(r.X0, r.Y0) };
            Vector2[] points = new Vector2[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                // One corner behind the camera drops the whole rectangle.
                if (Scr(corners[i]) is not { } p) return;
                points[i] = p;
            }
            DrawPolyline(points, shadow, width + 2f, true);
            DrawPolyline(points, col, width, true);
        }
    }

    private void DrawPending(World w, Camera3D cam)
    {
        if (_session.Pending.Count == 0) return;
        Color ghost = new(Palette.Player(_session.LocalPlayer.ColorIndex).Lightened(0.3f), 0.8f);
        foreach (Command cmd in _session.Pending)
        {
            // Only PlaceCommands with a known unit id are previewed, as a dashed square of the
            // unit's footprint from the placement corner.
            if (cmd is not PlaceCommand pl || !w.Data.Units.TryGetValue(pl.UnitId, out UnitDef d)) continue;
            int fp = d.Footprint;
            Vector3[] wp = {
                new(pl.X, 0.05f, pl.Y), new(pl.X + fp, 0.05f, pl.Y),
                new(pl.X + fp, 0.05f, pl.Y + fp), new(pl.X, 0.05f, pl.Y + fp) };
            // A square is skipped if any corner is behind the camera.
            if (System.Linq.Enumerable.Any(wp, cam.IsPositionBehind)) continue;
            Vector2[] sp = System.Linq.Enumerable.Select(wp, cam.UnprojectPosition).ToArray();
            for (int i = 0; i < 4; i++) DrawDashedLine(sp[i], sp[(i + 1) % 4], ghost, 2f, 6f);
        }
    }

    private void Bar(Vector2 pos, float width, float frac, Color fill, float height, Color? frame = null)
    {
        // Background extends 1 px past the bar on every side. Fill width is scaled by the clamped
        // fraction, so width 40 at 0.25 fills 10 px. An optional frame colour adds a 2 px strip at
        // the left edge.
        Rect2 bg = new(pos - new Vector2(1, 1), new Vector2(width + 2f, height + 2f));
        DrawRect(bg, new Color(0, 0, 0, 0.75f));
        DrawRect(new Rect2(pos, new Vector2(width * Mathf.Clamp(frac, 0f, 1f), height)), fill);
        if (frame is { } f) DrawRect(new Rect2(pos - new Vector2(1, 1), new Vector2(2f, height + 2f)), f);
    }
}
