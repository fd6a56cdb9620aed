/*
 * Draws a small procedural icon for one unit definition or one of three plain glyphs into a Godot
 * Control. SetUnit, SetGlyph and SetElement each store their state and queue a redraw, and _Draw
 * then reads that state, where _glyph picks the branch. Every size is a fraction of u, the shorter
 * side of the control, measured from the centre. Later draw calls paint over earlier ones, so the
 * unit branch draws armament first, then influence rings, then the role-specific body, and the
 * team strip last. The Empty, Locked and Element glyphs return early and draw no team strip.
 */
using System.Linq;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>
/// Procedural unit/structure glyph for menus and selection: the weapon's
/// geometry behind a carapace block with per-perk marks (repair fill, shield
/// strip, immune-to-air frame), rotor blades for skimmer flyers, and a team
/// color strip along the bottom. Also draws plain empty, locked and element
/// glyphs. The dark backing plate can be hidden with
/// <see cref="Background"/> = false.
/// </summary>
public partial class UnitIcon : Control
{
    public enum Glyph { Unit, Empty, Locked, Element }

    public bool Background { get; set; } = true;

    private UnitDef _def;
    private Glyph _glyph;
    private Element? _element;
    private Color _team = Palette.Players[0];
    private Color _elementColor = Palette.Neutral;

    public UnitIcon(float size = 40f)
    {
        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void SetUnit(UnitDef def, Color team)
    {
        _def = def;
        // A null definition becomes the Empty glyph, so a cleared slot shows the plus sign rather
        // than nothing.
        _glyph = def == null ? Glyph.Empty : Glyph.Unit;
        _team = team; QueueRedraw();
    }

    /// <summary>
    /// Clearing _element makes an Element glyph fall back to the generic ring and dot in the given
    /// color. Choosing Glyph.Unit here keeps whatever definition SetUnit last stored.
    /// </summary>
    public void SetGlyph(Glyph g, Color color) { _glyph = g; _elementColor = color; _element = null; QueueRedraw(); }
    public void SetElement(Element e) { _glyph = Glyph.Element; _element = e; _elementColor = Palette.ElementColor(e); QueueRedraw(); }

    public override void _Draw()
    {
        // Using the shorter side keeps the glyph inside non-square controls. For a 40×40 icon, u =
        // 40, c = (20,20), and the body half-width below is 8.8.
        Vector2 s = Size; float u = Mathf.Min(s.X, s.Y); Vector2 c = s / 2f;
        if (Background)
            DrawRect(new Rect2(Vector2.Zero, s), new Color("0f1418"));
        switch (_glyph)
        {
            case Glyph.Empty:
                DrawRect(new Rect2(c - new Vector2(u * 0.06f, u * 0.28f), new Vector2(u * 0.12f, u * 0.56f)), Palette.TextDim);
                DrawRect(new Rect2(c - new Vector2(u * 0.28f, u * 0.06f), new Vector2(u * 0.56f, u * 0.12f)), Palette.TextDim);
                return;
            case Glyph.Locked:
                DrawRect(new Rect2(c + new Vector2(-u * 0.2f, -u * 0.02f), new Vector2(u * 0.4f, u * 0.3f)), Palette.TextDim);
                DrawArc(c + new Vector2(0, -u * 0.04f), u * 0.14f, Mathf.Pi, Mathf.Pi * 2f, 12, Palette.TextDim, u * 0.06f);
                return;
            case Glyph.Element:
                // With an element stored, the element's own symbol is drawn. Without one, the code
                // draws a tinted disc, a ring and a centre dot.
                if (_element is { } el) { DrawElement(el, c, u, _elementColor); return; }
                DrawCircle(c, u * 0.3f, new Color(_elementColor, 0.25f));
                DrawArc(c, u * 0.3f, 0, Mathf.Tau, 32, _elementColor, u * 0.06f);
                DrawCircle(c, u * 0.1f, _elementColor);
                return;
        }

        // Only Glyph.Unit gets here. With no definition, just the backing plate is left and no
        // team strip is drawn.
        var d = _def; if (d == null) return;
        Color tone = Palette.ElementColor(d.Element);
        float half = u * 0.22f;
        // The body square is 0.44u wide and centred, so rings and weapon shapes reaching 0.32u or
        // more stay visible around it.
        var rect = new Rect2(c - new Vector2(half, half), new Vector2(half * 2, half * 2));
        // Armament first, so the frame plate sits on top of it.
        var w = d.Weapon;
        if (w != null)
        {
            var weaponTone = new Color(tone, 0.75f);
            float reach = u * 0.46f;
            switch (w.Geometry)
            {
                case Geometry.Omni:
                    DrawArc(c, reach, 0, Mathf.Tau, 32, weaponTone, u * 0.04f);
                    break;
                case Geometry.Arc:
                case Geometry.Fan:
                    // h is half the arc in radians. With ArcDegrees = 90, h = π/4.
                    float h = Mathf.DegToRad((float)w.ArcDegrees * 0.5f);
                    var wedge = new Vector2[18];
                    wedge[0] = c;
                    for (int i = 0; i < 17; i++)
                    {
                        // Seventeen points sweep from -π/2 - h to -π/2 + h in 16 steps, and with
                        // the centre they fill the 18 slots. With h = π/4, i = 0 gives -3π/4
                        // (up-left) and i = 16 gives -π/4 (up-right).
                        float a = -Mathf.Pi / 2 - h + h * 2 * i / 16;   // up = 0°
                        wedge[i + 1] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * reach;
                    }
                    // The Fan fill is fainter (0.12 against 0.3) so its spokes read over it.
                    DrawColoredPolygon(wedge, new Color(tone, w.Geometry == Geometry.Fan ? 0.12f : 0.3f));
                    if (w.Geometry == Geometry.Fan)
                        foreach (double fa in w.FanAngles)
                        {
                            // Fan angles are degrees from straight up. Because screen y points
                            // down, positive values turn clockwise, so 90 points right.
                            float a = -Mathf.Pi / 2 + Mathf.DegToRad((float)fa);
                            DrawLine(c, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * reach, weaponTone, u * 0.035f);
                        }
                    break;
                case Geometry.Line:
                    if (w.Mode == WeaponMode.Split)
                    {
                        // a stem with a diamond bob under a bar that has
                        // arrowheads at both ends
                        float bob = c.Y - u * 0.29f, top = c.Y - u * 0.39f, barb = u * 0.09f;
                        DrawRect(new Rect2(c.X - u * 0.05f, bob, u * 0.1f, c.Y - bob), weaponTone);
                        DrawLine(new Vector2(c.X, bob), new Vector2(c.X, top), weaponTone, u * 0.035f);
                        DrawColoredPolygon(new[] {
                            new Vector2(c.X, bob - u * 0.06f), new Vector2(c.X + u * 0.06f, bob),
                            new Vector2(c.X, bob + u * 0.06f), new Vector2(c.X - u * 0.06f, bob) }, tone);
                        // The bar stops at reach - barb, while each arrowhead's base sits at reach
                        // - 1.2·barb, so the bar ends inside the heads and leaves no gap.
                        DrawRect(new Rect2(c.X - reach + barb, top - u * 0.04f, (reach - barb) * 2, u * 0.08f), weaponTone);
                        foreach (float dir in new[] { -1f, 1f })
                        {
                            float x = c.X + dir * reach;
                            DrawColoredPolygon(new[] { new Vector2(x, top), new Vector2(x - dir * barb * 1.2f, top - barb), new Vector2(x - dir * barb * 1.2f, top + barb) }, tone);
                        }
                    }
                    else if (w.Mode == WeaponMode.Ramp)
                    {
                        // Two stacked open arcs, the upper one in the element tone.
                        for (int ring = 0; ring < 2; ring++)
                        {
                            // Ring 0 has its top at 0.335u above centre and ring 1 at 0.47u. Each
                            // arc's centre is one radius below that top, and the arc spans ±45°
                            // around straight up.
                            float rad = u * 0.2f, wy = c.Y - u * (0.335f + 0.135f * ring);
                            float hh = Mathf.DegToRad(45f);
                            DrawArc(new Vector2(c.X, wy + rad), rad, -Mathf.Pi / 2 - hh,
                                -Mathf.Pi / 2 + hh, 14, ring == 1 ? tone : weaponTone, u * 0.06f);
                        }
                    }
                    else if (w.Mode == WeaponMode.Direct)
                    {
                        // T-avatar: node icon over a stem landing on the tile edge
                        DrawRect(new Rect2(c.X - u * 0.08f, c.Y - reach + u * 0.08f, u * 0.16f, reach + u * 0.26f), weaponTone);
                        // The tip at 0.5u above centre lands on the top edge of a square control.
                        // The stem runs from 0.38u above centre to 0.34u below it.
                        DrawColoredPolygon(new[] { new Vector2(c.X, c.Y - u * 0.5f), new Vector2(c.X - u * 0.16f, c.Y - reach + u * 0.12f), new Vector2(c.X + u * 0.16f, c.Y - reach + u * 0.12f) }, tone);
                    }
                    else
                    {
                        // lance: a thin stem with a pointed tip
                        DrawRect(new Rect2(c.X - u * 0.05f, c.Y - reach, u * 0.1f, reach), weaponTone);
                        DrawColoredPolygon(new[] { new Vector2(c.X, c.Y - reach - u * 0.04f), new Vector2(c.X - u * 0.1f, c.Y - reach + u * 0.1f), new Vector2(c.X + u * 0.1f, c.Y - reach + u * 0.1f) }, tone);
                    }
                    break;
                case Geometry.Cross:
                    // Two 0.1u-thick bars, each 2·reach = 0.92u long, form a plus sign.
                    DrawRect(new Rect2(c.X - u * 0.05f, c.Y - reach, u * 0.1f, reach * 2), weaponTone);
                    DrawRect(new Rect2(c.X - reach, c.Y - u * 0.05f, reach * 2, u * 0.1f), weaponTone);
                    break;
            }
        }
        // Influence: two rings around the tile.
        if (d.InfluenceRange > 0)
        {
            // Both rings lie outside the 0.22u body, so the body drawn next does not hide them.
            DrawArc(c, u * 0.42f, 0, Mathf.Tau, 32, new Color(tone, 0.55f), u * 0.03f);
            DrawArc(c, u * 0.32f, 0, Mathf.Tau, 32, new Color(tone, 0.8f), u * 0.04f);
        }

        // Towers get the lighter metal. The color is used only for the framed body in the final
        // branch.
        var carapace = d.IsTower ? Palette.MetalLight : Palette.MetalMid;
        if (d.Role == InfraRole.Nodejack)
        {
            // transmission node: a lit diamond with four corner hooks
            DrawColoredPolygon(new[] {
                c + new Vector2(0, -u * 0.26f), c + new Vector2(u * 0.18f, 0),
                c + new Vector2(0, u * 0.26f), c + new Vector2(-u * 0.18f, 0) }, Palette.Flux);
            DrawRect(rect, new Color(Palette.MetalMid, 0));
            for (int k = 0; k < 4; k++)
            {
                // k = 0 to 3 map to the top-left, top-right, bottom-left and bottom-right corners.
                // Each hook runs 45% of the way toward the centre.
                Vector2 corner = c + new Vector2((k % 2 == 0 ? -1 : 1) * half, (k < 2 ? -1 : 1) * half);
                DrawLine(corner, corner.Lerp(c, 0.45f), Palette.MetalLight, u * 0.07f);
            }
        }
        else if (d.Role == InfraRole.Beacon)
        {
            // shrine: a dark block with a pole and a team-colored pennant
            DrawRect(rect, Palette.MetalDark);
            DrawLine(c + new Vector2(0, half * 0.8f), c + new Vector2(0, -u * 0.38f), Palette.MetalLight, u * 0.06f);
            // The pennant is a triangle hanging right from the pole top, filled with the team
            // color passed to SetUnit.
            DrawColoredPolygon(new[] { c + new Vector2(0, -u * 0.38f), c + new Vector2(u * 0.28f, -u * 0.3f), c + new Vector2(0, -u * 0.2f) }, _team);
        }
        else
        {
            // skimmer flyers: rotor blades seen from above, drawn without the frame
            bool skimmer = d.Weapon is { Mode: WeaponMode.Launcher, Flyer: "skimmer" };
            if (skimmer)
            {
                DrawCircle(c, u * 0.3f, new Color(Palette.MetalLight, 0.12f));
                foreach (float dir in new[] { Mathf.Pi / 4, -Mathf.Pi / 4 })
                {
                    // Blades at ±45° form an X 0.6u across, under a dark hub with a light centre.
                    var blade = new Vector2(Mathf.Cos(dir), Mathf.Sin(dir)) * u * 0.3f;
                    DrawLine(c - blade, c + blade, Palette.Text, u * 0.075f);
                }
                DrawCircle(c, u * 0.07f, Palette.MetalDark);
                DrawCircle(c, u * 0.035f, Palette.Text);
            }
            else
            {
                DrawRect(rect, carapace);
                // With filled set to false, this draws only a 0.04u dark outline around the body.
                DrawRect(rect, new Color(0, 0, 0, 0.35f), false, u * 0.04f);
                if (d.IsTower)
                {
                    // A negative Grow shrinks the rectangle by 0.07u on every side, giving an
                    // inner bezel line.
                    DrawRect(rect.Grow(-u * 0.07f), new Color(0, 0, 0, 0.25f), false, u * 0.03f);
                    // directional shield strip
                    if (d.DirectionalShield)
                        DrawLine(rect.Position, rect.Position + new Vector2(rect.Size.X, 0), Palette.Air, u * 0.09f);
                    // instant repair — a bezel fill
                    if (d.RegenPerSecond > 0)
                        DrawRect(rect.Grow(-u * 0.1f), new Color(Palette.Water, 0.5f), true);
                    // The frame is drawn after the repair fill, so its 0.07u border covers the
                    // fill's edge.
                    if (d.ImmuneToAerial)
                        DrawRect(rect.Grow(-u * 0.035f), Palette.Earth, false, u * 0.07f);
                }
                else if (d.Weapon is { Mode: WeaponMode.Launcher, Flyer: "ashwing" })
                {
                    // ash wing: crossed arm beams
                    for (int i = 0; i < 4; i++)
                    {
                        // Angles 0, 45, 90 and 135 degrees, each drawn through the centre, give
                        // eight spokes.
                        float a = i * Mathf.Pi / 4;
                        var arm = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * u * 0.17f;
                        DrawLine(c - arm, c + arm, tone, u * 0.06f);
                    }
                }
                else if (d.Weapon != null)
                    DrawCircle(c, u * 0.1f, tone);   // armament pip = armed
                // This applies to any launcher that reaches this branch, including towers and
                // ashwings. The triangle sits 0.24u to 0.36u above centre, just past the body's
                // top edge.
                if (w is { Mode: WeaponMode.Launcher })
                    DrawColoredPolygon(new[] { c + new Vector2(0, -u * 0.36f), c + new Vector2(u * 0.09f, -u * 0.24f), c + new Vector2(-u * 0.09f, -u * 0.24f) }, Palette.Text);  // nose pip
            }
        }
        // Team color strip along the bottom edge.
        DrawRect(new Rect2(0, s.Y - u * 0.07f, s.X, u * 0.07f), new Color(_team, 0.9f));
    }

    private void DrawElement(Element e, Vector2 c, float u, Color col)
    {
        // Only the four listed elements draw a symbol. Any other value draws nothing.
        switch (e)
        {
            case Element.Fire:     // flame
                var dark = new Color("9a6a44");
                // Two dark strokes cross below the flame as logs. The second line mirrors the
                // first.
                DrawLine(c + new Vector2(-0.36f, 0.40f) * u, c + new Vector2(0.30f, 0.24f) * u, dark, u * 0.1f);
                DrawLine(c + new Vector2(0.36f, 0.40f) * u, c + new Vector2(-0.30f, 0.24f) * u, dark, u * 0.1f);
                DrawColoredPolygon(Drop(c + new Vector2(0, -0.08f) * u, u * 0.34f, 2f, 1.25f), col);
                // A smaller, lighter drop set slightly lower forms the flame's inner core.
                DrawColoredPolygon(Drop(c + new Vector2(0, 0.04f) * u, u * 0.18f, 2f, 1.25f), new Color("ffd27a"));
                break;
            case Element.Air:     // comet
                DrawColoredPolygon(Drop(c + new Vector2(0, 0.02f) * u, u * 0.4f, 1f, 1.05f), col);
                // A short white arc inside the drop adds a highlight.
                DrawArc(c + new Vector2(-0.02f, 0.12f) * u, u * 0.16f, Mathf.Pi * 0.6f, Mathf.Pi * 1.05f, 8, new Color(1, 1, 1, 0.7f), u * 0.06f);
                break;
            case Element.Water:    // wave
                float th = u * 0.08f, rr = u * 0.08f;
                for (int i = -1; i <= 1; i++)
                {
                    // Three strokes sit at -0.24u, 0 and +0.24u. The middle one is longest (ending
                    // at 0.36u right of centre), the top one ends at 0.16u and the bottom one at
                    // 0.06u.
                    float y = c.Y + i * u * 0.24f, x0 = c.X - u * 0.4f, x1 = c.X + (i == 0 ? 0.36f : i < 0 ? 0.16f : 0.06f) * u;
                    var pts = new Vector2[9];
                    for (int k = 0; k < pts.Length; k++)
                    {
                        float t = k / (pts.Length - 1f);
                        // Each stroke is one full sine period with an amplitude of 0.03u.
                        pts[k] = new Vector2(Mathf.Lerp(x0, x1, t), y + Mathf.Sin(t * Mathf.Tau) * u * 0.03f);
                    }
                    DrawPolyline(pts, col, th);
                    // The arc's centre is one radius above the stroke's end, so starting at angle
                    // π/2 begins the curl exactly at that end.
                    if (i != 0) DrawArc(new Vector2(x1, y - rr), rr, Mathf.Pi * 0.5f, -Mathf.Pi, 10, col, th);
                }
                break;
            case Element.Earth:    // peak
                // The dark back peak, then its light snow cap, then a smaller front peak at full
                // color are drawn in that order so the front overlaps the back.
                DrawColoredPolygon(new[] { c + new Vector2(-0.42f, 0.32f) * u, c + new Vector2(-0.04f, -0.36f) * u, c + new Vector2(0.32f, 0.32f) * u }, col.Darkened(0.25f));
                DrawColoredPolygon(new[] { c + new Vector2(-0.04f, -0.36f) * u, c + new Vector2(-0.15f, -0.16f) * u, c + new Vector2(0.07f, -0.16f) * u }, col.Lightened(0.5f));
                DrawColoredPolygon(new[] { c + new Vector2(0, 0.32f) * u, c + new Vector2(0.22f, -0.06f) * u, c + new Vector2(0.44f, 0.32f) * u }, col);
                break;
        }
    }

    // Teardrop outline around mid, pointed at the top; m sharpens the tip,
    // squash widens it.
    private static Vector2[] Drop(Vector2 mid, float size, float m, float squash)
    {
        // Twenty-eight points make a closed outline for DrawColoredPolygon.
        var pts = new Vector2[28];
        for (int i = 0; i < pts.Length; i++)
        {
            float t = Mathf.Tau * i / pts.Length;
            // t = 0 gives the top point (mid.y - size), and t = π gives the bottom. The width
            // factor |sin(t/2)|^m is 0 at the tip and 1 at the bottom. For example, at t = π/2
            // with m = 2 the factor is 0.5, so x = 0.5·size·squash.
            pts[i] = mid + new Vector2(size * squash * Mathf.Sin(t) * Mathf.Pow(Mathf.Abs(Mathf.Sin(t / 2f)), m), -size * Mathf.Cos(t));
        }
        return pts;
    }
}
