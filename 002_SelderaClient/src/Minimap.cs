using System.Collections.Generic;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Net;

namespace Seldera.Client;

/// <summary>Corner map: map-shaped island tints, existing resources, structures, flyers, local camera rect.</summary>
public partial class Minimap : Control {
    /// <summary>Seconds the red flash + ring persist after the core is struck.</summary>
    public static double CoreFlashSeconds = 3.0;

    /// <summary>Spawn-effect marker: the circle shrinks on the minimap over this many seconds…</summary>
    public static double SpawnMarkShrinkSeconds = 1.5;
    /// <summary>…then fades out over this many seconds (so the whole thing lasts shrink + fade = 4.5 s by default).</summary>
    public static double SpawnMarkFadeSeconds = 3.0;
    /// <summary>Starting alpha of the spawn circle.</summary>
    public static float SpawnMarkAlpha = 0.7f;

    /// <summary>Core hit-pulse: the core marker eases to a bright flare and back.</summary>
    public static double CorePulseSeconds = 3.0;
    /// <summary>Nodejack: the crystal square is this fraction of the infrastructure footprint inside the stolen mine's outline.</summary>
    public static float NodejackCrystalShare = 0.5f;

    readonly List<(int NodeId, double Birth)> _spawnMarks = new();

    /// <summary>Call once after the local player spawns, per spawned unit (batched effect plays once).</summary>
    public void MarkSpawn(int nodeId) => _spawnMarks.Add((nodeId, Time.GetTicksMsec() / 1000.0));

    public void ClearSpawnMarks() => _spawnMarks.Clear();

    /// <summary>Timestamp of the last core hit; NegativeInfinity when inactive.</summary>
    public double CoreHitAt { get; set; } = double.NegativeInfinity;

    /// <summary>Core structure id → (hp last frame, hp-drop timestamp), to detect hits.</summary>
    readonly Dictionary<int, (double Hp, double HitAt)> _cores = new();

    GameSession _session;
    PlayerController _pc;
    CameraRig _rig;
    ImageTexture _terrain;
    bool _dragging;

    /// <summary>The on-map ping the server relayed: a brief ring at the tile, in the pinger's colour.</summary>
    readonly List<(Marker M, double Birth)> _markers = new();

    /// <summary>How long a marker stays on the minimap, seconds.</summary>
    public static double MarkerSeconds = 3.5;
    /// <summary>Marker ring radius, minimap pixels.</summary>
    public static float MarkerRadius = 16f;
    bool _listening;

    public void Init(GameSession session, PlayerController pc, CameraRig rig) {
        _session = session; _pc = pc; _rig = rig;
        _markers.Clear();
        if (!_listening) {     // MarkerReceived outlives a match — listen once (see GameSession.MarkerReceived)
            _listening = true;
            session.MarkerReceived += marker => _markers.Add((marker, Time.GetTicksMsec() / 1000.0));
        }
        _ownershipSig = null;   // force a terrain rebuild on the next _Process (Init can follow a base rebuild)
        _cores.Clear();         // match identity can change across host/join or replay; never reuse old Core ids/HP.
        // An empty control map draws every island untinted. The cleared signature then gets the
        // real colours on the first _Process.
        RebuildTerrain(new());
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    /// <summary>Last territory-control signature; flips trigger a terrain rebuild, not per frame.</summary>
    string _ownershipSig;

    void RebuildTerrain(SortedDictionary<int, List<int>> control) {
        World w = _session.World;
        MapGrid m = w.Map;
        Color ground = new("4a535c");
        Image img = Image.CreateEmpty(m.Width, m.Height, false, Image.Format.Rgba8);
        for (int y = 0; y < m.Height; y++)
            for (int x = 0; x < m.Width; x++) {
                int isl = m.Island(x, y);
                if (isl < 0) { img.SetPixel(x, y, new Color("0b141d")); continue; }
                Color c = ground;
                if (control.TryGetValue(isl, out var controllers)) {        // multi-controller islands are HALVED, not blended
                    // Islands held by several players split into diagonal stripes two pixels wide.
                    // With two controllers, x+y of 0–1 takes the first and 2–3 the second, and so
                    // on. x+y is never negative, so the modulo index stays in range.
                    Color owner = Palette.Player(w.PlayerById(controllers[((x + y) / 2) % controllers.Count]).ColorIndex);
                    bool edge = m.Island(x - 1, y) != isl || m.Island(x + 1, y) != isl
                        || m.Island(x, y - 1) != isl || m.Island(x, y + 1) != isl;
                    // Border pixels take 85% of the owner colour and interior pixels 22%, so a
                    // held island reads as a bright outline over a faint wash.
                    c = ground.Lerp(owner, edge ? 0.85f : 0.22f);           // outlined, not a fixed patch
                }
                img.SetPixel(x, y, c);
            }
        // The texture is rebuilt only when the map size changes, because Update expects an image
        // of the same size and format.
        if (_terrain == null || _terrain.GetSize() != new Vector2(m.Width, m.Height)) _terrain = ImageTexture.CreateFromImage(img);
        else _terrain.Update(img);                                           // same size → reuse the GPU texture
    }

    /// <summary>
    /// Before Init this returns an empty rect. Every caller first checks that a match exists.
    /// </summary>
    Rect2 MapRect() {
        if (_session == null) return default;
        MapGrid m = _session.World.Map;
        // The smaller axis scale wins so the whole map fits and stays centred. A 200×150 control
        // with a 100×50 map gives s=2, a 200×100 rect and a 25 px band above and below.
        float s = Mathf.Min(Size.X / m.Width, Size.Y / m.Height);           // 1:1 tiles, never stretched
        Vector2 sz = new Vector2(m.Width, m.Height) * s;
        return new Rect2((Size - sz) / 2f, sz);
    }

    /// <summary>
    /// A single factor from the width is enough because MapRect keeps the map's aspect ratio.
    /// </summary>
    Vector2 ToMini(V2 p, Rect2 r) => r.Position + new Vector2((float)p.X, (float)p.Y) * (r.Size.X / _session.World.Map.Width);

    public override void _Process(double delta) {
        if (_session?.HasMatch == true) {
            var control = _session.World.IslandControllers();
            string sig = IslandOwnershipLayer.Signature(_session.World, control);
            if (sig != _ownershipSig) { _ownershipSig = sig; RebuildTerrain(control); }   // flips, not per-frame recolor
            // Core HP-drop detection for the hit effect (reads sim state, no ticks).
            double now = Time.GetTicksMsec() / 1000.0;
            foreach (Player pl in _session.World.Players) {
                Structure core = _session.World.GetStructure(pl.CoreId);
                if (core != null) {
                    // A core seen for the first time is seeded with its current HP and no hit, so
                    // joining mid-match never fakes a strike.
                    var (prevHp, hitAt) = _cores.TryGetValue(core.Id, out var seen) ? seen : (core.Hp, double.NegativeInfinity);
                    // Only a drop of more than 1e-6 counts, so healing and float noise never
                    // restart the pulse. HP is stored every frame, so one drop gives one
                    // timestamp.
                    _cores[core.Id] = (core.Hp, core.Hp < prevHp - 1e-6 ? now : hitAt);
                }
            }
        }
        // Redraw runs even without a match so the background still paints.
        QueueRedraw();
    }

    // Nodes: tinted by crystal kind; Flux stays blue.

    public override void _Draw() {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color("070b0f"));
        if (_session?.HasMatch != true || _terrain == null) return;
        World w = _session.World;
        Rect2 r = MapRect();
        float scale = r.Size.X / w.Map.Width;
        DrawTextureRect(_terrain, r, false);
        foreach (ResourceNode n in w.Nodes) {
            if (n.Removed) continue;
            int kind = Palette.CrystalTier(n, w.Data);
            DrawRect(new Rect2(ToMini(new V2(n.X, n.Y), r), new Vector2(n.Size, n.Size) * scale),
                new Color(kind == 0 ? Palette.Flux : Palette.Crystal(kind), .4f + .6f * (float)n.Fraction));
        }
        // Spawn-effect markers: circle shrinks 1.5s then fades over 3s.
        double now = Time.GetTicksMsec() / 1000.0;
        // Expired marks are pruned before drawing, so the list holds at most the last 4.5 s of
        // spawns at the default settings.
        _spawnMarks.RemoveAll(m => now - m.Birth > SpawnMarkShrinkSeconds + SpawnMarkFadeSeconds);
        foreach (var (nodeId, birth) in _spawnMarks) {
            ResourceNode res = w.GetNode(nodeId);
            // A mark whose node is gone is skipped but kept until it expires.
            if (res == null) continue;
            float age = (float)(now - birth);
            // Phase 1: shrink from oversized (covers the node) down to a node-sized circle, decelerating.
            float shrinkT = Mathf.Clamp(age / (float)SpawnMarkShrinkSeconds, 0f, 1f);
            // Cubic ease-out: at shrinkT 0.5 the circle has covered 87.5% of the way.
            float shrinkEased = 1f - (1f - shrinkT) * (1f - shrinkT) * (1f - shrinkT);   // cubic ease-out
            float startRadius = Mathf.Max(40f, r.Size.Y * 0.45f);                        // mini-map px, oversized
            float endRadius = res.Size * scale + 5f;                                     // just around the node
            float radius = Mathf.Lerp(startRadius, endRadius, shrinkEased);
            // Phase 2: after the shrink, fade out over the remaining time.
            float fade = age <= SpawnMarkShrinkSeconds ? 1f : 1f - (float)((age - SpawnMarkShrinkSeconds) / SpawnMarkFadeSeconds);
            // The shape is drawn as a square outline whose side equals radius.
            DrawRect(new Rect2(ToMini(res.Center, r) - new Vector2(radius, radius) / 2f, new Vector2(radius, radius)),
                new Color(Palette.Flux, SpawnMarkAlpha * fade), filled: false, width: 1.5f);
        }
        foreach (Structure s in w.Structures) {
            if (s.Dead) continue;
            Color col = Palette.Player(w.PlayerById(s.Owner).ColorIndex);
            if (!s.Completed) col = new Color(col, .45f);
            float sz = Mathf.Max(2f, s.Size * scale);
            Rect2 dot = new Rect2(ToMini(s.Center, r) - new Vector2(sz, sz) / 2f, new Vector2(sz, sz));
            // Core hit-pulse: the core marker pulses bright for CorePulseSeconds after any HP drop.
            double ph = (s.Def.Category == UnitCategory.Core && _cores.TryGetValue(s.Id, out var seen)) ? now - seen.HitAt : double.PositiveInfinity;
            if (ph >= 0 && ph < CorePulseSeconds) {
                // Fade holds at 1 until the last 0.8 s. At ph 2.6 of 3 it is 0.4/0.8 = 0.5.
                float fade = Mathf.Clamp((float)((CorePulseSeconds - ph) / 0.8), 0f, 1f);                // settle the last 0.8 s
                // cos(8·ph) repeats about every 0.79 s.
                float wob = 0.5f + 0.5f * Mathf.Cos((float)ph * 8f);                                    // ringing beat
                col = col.Lerp(col.Darkened(0.5f).Lerp(col.Lightened(0.6f), wob), fade);
                DrawRect(dot.Grow(1.5f + 1.5f * wob), new Color(col.Lightened(0.3f), 0.8f * fade), filled: false, width: 1.5f);
            }
            DrawRect(dot, col);
            if (w.ScenarioPolicy?.WarningUnits?.Contains(s.Id) == true)
                DrawRect(dot.Grow(2f + 1.5f * (0.5f + 0.5f * Mathf.Sin((float)now * 4f))),
                    new Color(1f, 0.38f, 0.12f, 0.9f), filled: false, width: 1.5f);
            // NodeJACK: the footprint is WHO owns the node and exists normally; the crystal square INSIDE is kind +
            // depletion. Dimmed while incomplete — the block stole an unbuilt shell — then normal once finished;
            // it vanishes with depletion.
            if (s.Def.Role == InfraRole.Nodejack) {
                ResourceNode stolen = w.GetNode(s.NodeId);
                if (stolen != null && !stolen.Removed) {
                    int kind = Palette.CrystalTier(stolen, w.Data);
                    // The inner square is kept at 1 px or more so it stays visible at small
                    // scales.
                    float insSize = Mathf.Max(1f, sz * NodejackCrystalShare);
                    Rect2 inside = new Rect2(dot.GetCenter() - new Vector2(insSize, insSize) / 2f, new Vector2(insSize, insSize));
                    DrawRect(inside, new Color(kind == 0 ? Palette.Flux : Palette.Crystal(kind),
                        (0.4f + 0.6f * (float)stolen.Fraction) * (s.Completed ? 1f : 0.45f)));
                }
            }
        }
        foreach (Flyer f in w.Flyers) {
            if (f.Dead) continue;
            DrawCircle(ToMini(f.Pos, r), 1.5f, Palette.Player(w.PlayerById(f.Owner).ColorIndex).Lightened(.4f));
        }
        // Pings: two staggered ring pulses that expand & fade over MarkerSeconds, then deleted.
        _markers.RemoveAll(m => now - m.Birth > MarkerSeconds);
        foreach (var (m, birth) in _markers) {
            float age = (float)(now - birth);
            float t = 1f - age / (float)MarkerSeconds;                          // 1 → 0 over the lifetime
            Color col = Palette.Player(w.PlayerById(m.Player).ColorIndex).Lightened(0.25f);
            // The +0.5 centres the ping inside its tile.
            Vector2 at = ToMini(new V2(m.X + 0.5, m.Y + 0.5), r);
            for (int k = 0; k < 2; k++) {
                // Each ring cycles every 1/1.4 ≈ 0.71 s. The second ring is offset by half a
                // cycle, so one is always mid-expansion.
                float phase = (age * 1.4f + k * 0.5f) % 1f;                     // staggered pulses, ~0.7s per ring
                DrawArc(at, 2f + MarkerRadius * phase, 0, Mathf.Tau, 24, new Color(col, t * (1f - phase)), 2f);   // expand + fade
            }
            DrawCircle(at, 2.5f, new Color(col, t));
        }
        // Core strike flash: a pulsing red ring + a tinted band, fading over CoreFlashSeconds.
        double hit = Time.GetTicksMsec() / 1000.0 - CoreHitAt;
        if (hit >= 0 && hit < CoreFlashSeconds) {
            Structure core = _session.World.GetStructure(_session.LocalPlayer.CoreId);
            if (core != null) {
                float fade = Mathf.Clamp((float)((CoreFlashSeconds - hit) / 0.8), 0f, 1f);   // hold, then settle the last 0.8s
                float hurt = 0.55f + 0.45f * Mathf.Cos((float)hit * 9f);                     // throbbing
                Color flash = new Color(1f, 0.25f, 0.2f, fade);
                float csz = Mathf.Max(8f, core.Size * scale + 6f);
                Rect2 cr = new Rect2(ToMini(core.Center, r) - new Vector2(csz, csz) / 2f, new Vector2(csz, csz)).Grow(2f * hurt);
                DrawRect(cr, new Color(flash, fade * (0.5f + 0.5f * hurt)), filled: false, width: 2f);
                Rect2 band = new Rect2(r.Position, new Vector2(r.Size.X, 16f));
                DrawRect(band, new Color(0.35f, 0.04f, 0.03f, 0.75f * fade));
                Font font = GetThemeDefaultFont();
                DrawString(font, band.Position + new Vector2(0, 12), "Core under attack",
                    HorizontalAlignment.Center, band.Size.X, 11, new Color(1f, 0.75f, 0.7f, fade));
            }
        }
        if (_pc != null) {
            Structure sel = _session.World.GetStructure(_pc.SelectedId);
            if (sel != null) { float sz = Mathf.Max(6f, sel.Size * scale + 4f); DrawRect(new Rect2(ToMini(sel.Center, r) - new Vector2(sz, sz) / 2f, new Vector2(sz, sz)), Colors.White, filled: false, width: 1.5f); }
        }
        if (_rig != null) {   // camera rect = the footprint of the ground under the view corners
            Vector2 vp = _rig.Camera.GetViewport().GetVisibleRect().Size;
            // The first corner is repeated so the polyline closes into a quadrilateral.
            Vector2[] corners = { Vector2.Zero, new Vector2(vp.X, 0), vp, new Vector2(0, vp.Y), Vector2.Zero };
            Vector2[] pts = new Vector2[5]; bool ok = true;
            for (int i = 0; i < 5; i++) {
                // If any corner has no ground point, the whole rect is skipped rather than drawn
                // open.
                if (_rig.ScreenToGround(corners[i]) is not Vector3 g) { ok = false; break; }
                pts[i] = ToMini(new V2(g.X, g.Z), r);
            }
            if (ok) DrawPolyline(pts, new Color(1, 1, 1, .85f), 1.2f);
        }
        DrawRect(r, new Color(1, 1, 1, .15f), filled: false, width: 1f);
    }

    public override void _GuiInput(InputEvent e) {
        if (_session?.HasMatch != true || _rig == null) return;
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right && mb.Pressed) {   // ping a tile
            Rect2 r = MapRect(); MapGrid m = _session.World.Map;
            // Bounds are tested on the float value because the int cast rounds toward zero.
            // Without that test, clicks just left of or above the map would land on tile 0.
            Vector2 tilePos = (mb.Position - r.Position) / (r.Size.X / m.Width);
            if (tilePos.X >= 0 && tilePos.Y >= 0 && tilePos.X < m.Width && tilePos.Y < m.Height) _session.SendMarker((int)tilePos.X, (int)tilePos.Y);
            // The right-click is consumed even outside the map, so it never reaches controls
            // underneath.
            AcceptEvent(); return;
        }
        // Pressing jumps the camera and starts a drag, and releasing ends it. Motion only moves
        // the camera while the button is held.
        if (e is InputEventMouseButton leftButton && leftButton.ButtonIndex == MouseButton.Left) { _dragging = leftButton.Pressed; if (leftButton.Pressed) MoveCamera(leftButton.Position); AcceptEvent(); }
        else if (e is InputEventMouseMotion mm && _dragging) { MoveCamera(mm.Position); AcceptEvent(); }
    }

    void MoveCamera(Vector2 local) {
        Rect2 r = MapRect(); MapGrid m = _session.World.Map;
        Vector2 t = (local - r.Position) / (r.Size.X / m.Width);
        // Clamping keeps clicks in the letterbox bands on the map edge instead of beyond it.
        _rig.CenterOn(new Vector2(Mathf.Clamp(t.X, 0, m.Width), Mathf.Clamp(t.Y, 0, m.Height)));
    }
}
