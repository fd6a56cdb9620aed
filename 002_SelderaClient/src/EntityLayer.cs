/*
 * Mirrors the sim World into Godot nodes every frame and decorates it with short-lived effects.
 * _Process runs one Sync pass per kind of sim object; each pass creates a view the first time it
 * sees a key, updates it, and frees any view whose key was not seen this frame. Positions blend
 * each object's PrevPos and Pos by the session's Alpha. Sim events reach OnEvents through the
 * session's EventsReceived subscription made in Init, and they spawn flashes, rings, puffs and
 * debris. Every effect is an Fx entry whose tick closure UpdateFx advances each frame and whose
 * node it frees when the effect's life ends. Shots are told apart by visual-id strings, and a few
 * named weapons get their own bodies, trails, muzzle effects and impact effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

// Mirrors every living sim entity (plus particles, FX, rubble) into nodes, interpolating
// between the previous and current sim ticks by the session's render alpha.
public partial class EntityLayer : Node3D
{
    /// <summary>
    /// Structure views keyed by sim id. A view is thrown away and rebuilt when the structure's
    /// owner changes, so its colour always follows the current owner.
    /// </summary>
    private readonly Dictionary<int, StructureView> _structures = new();
    private readonly Dictionary<int, NodeView> _nodes = new();
    private readonly Dictionary<int, FlyerView> _flyers = new();
    /// <summary>
    /// Ids of flyers that a FlyerDestroyedEvent marked as spent Ashwing carriers. When such a flyer
    /// leaves the world, SyncFlyers hands its view to Ghost instead of freeing it. Each id is
    /// removed once it is used, or by Clear.
    /// </summary>
    private readonly HashSet<int> _bombRuns = new();
    /// <summary>
    /// Projectile id to drawn node: a custom body, a MeshInstance3D on a cached look, or an empty
    /// placeholder for a stormray strike.
    /// </summary>
    private readonly Dictionary<int, Node3D> _projectiles = new();
    /// <summary>
    /// Rubble carries no id, so its tile position and size form the key. Two piles with the same
    /// triple would share one node.
    /// </summary>
    private readonly Dictionary<(int x, int y, int size),Node3D> _rubble = new();
    /// <summary>
    /// Live effects. UpdateFx walks the list backwards so that finished entries can be removed
    /// during the walk.
    /// </summary>
    private readonly List<Fx> _fx = new();
    /// <summary>
    /// Keyed by "Kind:Visual". Clear does not empty this cache, so every shot with the same key
    /// reuses one mesh and one material for as long as the layer lives.
    /// </summary>
    private readonly Dictionary<string, (Mesh mesh, Material material)> _shotLooks = new();
    /// <summary>
    /// Unseeded, and used through Rand for lightning, trails, muzzle effects and impacts, so these
    /// effects differ from run to run and from shot to shot.
    /// </summary>
    private readonly Random _boltRng = new();
    /// <summary>
    /// Anchor for each shot's trail. AnimateShot spaces new trail particles from this point and
    /// moves it only when at least one spacing has been covered, or on every frame for a crossrail.
    /// </summary>
    private readonly Dictionary<int, Vector3> _shotLast = new(); // last drawn position, for trail seeding
    /// <summary>
    /// Lower end of the height lerp in SyncNodes. At Fraction 0 a cluster's height scale is 0.4 of
    /// its full-stock value.
    /// </summary>
    public static float CrystalMinHeight = 0.4f; // scaled-down ratio for brand new cleared nodes

    /// <summary>
    /// The colours the crystals fade toward as a node's Fraction approaches 0.
    /// </summary>
    private static readonly Color CrystalDull = new("6f8794");    // slate for a node that never held one
    private static readonly Color CrystalDullGlow = new("4f6f80");
    public const float ShotHeight = 0.95f;  // muzzle height for ground-fired shots
    /// <summary>
    /// Ghost duration at session speed 1. Ghost divides it by Speed, so a faster game shortens the
    /// fade.
    /// </summary>
    private const float GhostSeconds = 1.2f;
    /// <summary>
    /// Ghost's starting opacity. Transparency is written as 1 minus this, so a ghost starts 0.3
    /// transparent.
    /// </summary>
    private const float GhostStartAlpha = 0.7f;
    /// <summary>
    /// Also the cruise altitude that FlyerAltitude gives a Stormray.
    /// </summary>
    private const float PyrelanceMuzzle = 3.6f;
    public static float LightningLife = 0.2f; // lightning flash lifetime

    /// <summary>
    /// A unit-diameter sphere shared by every puff. Size comes from node Scale and colour from each
    /// puff's own material, so one mesh serves all of them.
    /// </summary>
    private static readonly SphereMesh PuffMesh = new()
    { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4 };
    /// <summary>
    /// A unit-diameter disc that SpawnSheet scales in X and Z only.
    /// </summary>
    private static readonly CylinderMesh SheetMesh = new()
    { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 0.02f, RadialSegments = 32, Rings = 1 };

    private static readonly Color PyreHot = new("fff2c0");
    private static readonly Color PyreFlame = new("ff8a1f");
    private static readonly Color PyreTrail = new("ff9a3a");
    private static readonly Color PyreEmber = new("8a1c0a");
    private static readonly Color TideCore = new("eafdff");
    private static readonly Color TideShell = new("4fd3ff");
    private static readonly Color TideMist = new("c8f2ff");
    private static readonly Color FaultCore = new("eaffd2");
    private static readonly Color FaultGlow = new("7be04a");
    private static readonly Color FaultRock = new("3b3631");
    private static readonly Color FaultDust = new("8c8272");
    private static readonly Color RailVapour = new("c9d6e0");

    private static readonly Color AshSmoke = new("4a4038");
    private static readonly Color AshSmokeLate = new("8a8178");
    /// <summary>
    /// A unit sphere that SpawnStreak stretches along its local Y axis into a streak.
    /// </summary>
    private static readonly SphereMesh StreakMesh = new()
    { Radius = 0.5f, Height = 1f, RadialSegments = 8, Rings = 4 };

    /// <summary>
    /// Crystal-cluster view. Full and FullGlow hold the tier colours at full stock. Glow is the
    /// cluster's material, and SyncNodes recolours it every frame.
    /// </summary>
    private sealed class NodeView
    {
        public required Node3D Root;
        public required List<MeshInstance3D> Crystals;
        public required StandardMaterial3D Glow;
        public Color Full;
        public Color FullGlow;
    }

    /// <summary>
    /// Flyer view. Yaw, Roll and Altitude persist between frames so they ease toward their targets
    /// instead of snapping. Def is kept so that Ghost can still read the speed after the sim flyer
    /// is gone.
    /// </summary>
    private sealed class FlyerView
    {
        public required Node3D Root;
        public required UnitModel Model;
        public required FlyerDef Def;
        public float Yaw;      // smoothed
        public float Roll;     // banking, radians
        public float Altitude;
    }

    /// <summary>
    /// One effect. Age grows by the frame delta, and Tick receives t = Age / Life clamped to 0..1.
    /// Velocity is read only by ticks that integrate motion.
    /// </summary>
    private sealed class Fx
    {
        public required Node3D Node;
        public float Life;
        public float Age;
        public required Action<Fx, float> Tick;
        public Vector3 Velocity;
    }

    /// <summary>
    /// Null until Init. _Process does nothing while it is null or has no match.
    /// </summary>
    private GameSession? _session;

    public void Init(GameSession session)
    {
        // Detach from any earlier session first, so that calling Init twice never handles events
        // twice. Views built for the old session stay until Clear.
        if (_session != null) _session.EventsReceived -= OnEvents;
        _session = session;
        session.EventsReceived += OnEvents;
    }

    // Match switch: drop every mirrored node and particle, keep the session subscription.
    public void Clear()
    {
        // QueueFree frees the nodes at the end of the frame, ghosts and effect nodes included. The
        // maps are emptied at once, so the next sync rebuilds every view from the world.
        foreach (var child in GetChildren())
            child.QueueFree();
        _structures.Clear();
        _nodes.Clear();
        _flyers.Clear();
        _bombRuns.Clear();
        _projectiles.Clear();
        _shotLast.Clear();
        _rubble.Clear();
        _fx.Clear();
    }

    public override void _ExitTree()
    {
        // Drops the handler so the session stops calling into a layer that has left the tree.
        if (_session != null) _session.EventsReceived -= OnEvents;
    }

    /// <summary>
    /// Null for an unknown id, a dead structure, or one not yet synced.
    /// </summary>
    public StructureView? ViewFor(int id) => _structures.GetValueOrDefault(id);

    public override void _Process(double delta)
    {
        if (_session?.HasMatch != true) return;
        var dt = (float)delta;
        var w = _session.World;

        // Flyers sync before projectiles, so SpawnLightning reads this frame's drawn flyer
        // positions from _flyers. UpdateFx runs last, so effects spawned during sync get their
        // first tick in the same frame.
        SyncStructures(w, dt);
        SyncNodes(w);
        SyncFlyers(w, dt);
        SyncProjectiles(w);
        SyncRubble(w);
        UpdateFx(dt);
    }

    // ---- sync -----------------------------------------------------------------------

    private void SyncStructures(World w, float dt)
    {
        // Ids seen alive this frame. Any view whose id is not in the set is freed after the loop.
        var alive = new HashSet<int>();
        foreach (var s in w.Structures)
        {
            if (s.Dead) continue;
            alive.Add(s.Id);
            // Owner changed, as on a capture. The old view is freed and removed so that the block
            // below builds a fresh one.
            if (_structures.TryGetValue(s.Id, out var v) && v.Owner != s.Owner)
            {
                // Captured: swap the model for one in the new owner's colour, in place.
                v.Root.QueueFree();
                _structures.Remove(s.Id);
            }
            if (!_structures.TryGetValue(s.Id, out v))
            {
                // Collateral objectives take the dim text colour whatever their owner. Other
                // structures take the owner's player colour.
                var color = Combat.IsCollateralObjective(w, s)
                    ? Palette.TextDim
                    : Palette.Player(w.PlayerById(s.Owner).ColorIndex);
                v = new StructureView(s, ModelFactory.CreateUnit(s.Def, color), color);
                AddChild(v.Root);
                _structures[s.Id] = v;
            }
            // Runs every frame, including the frame of creation, with the render alpha for
            // interpolation.
            v.Update(w, s, dt, _session.Alpha);
        }
        // ToList snapshots the stale keys, because removing entries from a dictionary while
        // enumerating its keys would throw.
        foreach (var id in _structures.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            _structures[id].Root.QueueFree();
            _structures.Remove(id);
        }
    }

    // Resource nodes: one crystal cluster each, shrinking toward CrystalMinHeight and fading to
    // slate as the stock runs out; a removed node's cluster goes.
    private void SyncNodes(World w)
    {
        var alive = new HashSet<int>();
        foreach (var n in w.Nodes)
        {
            if (n.Removed) continue;
            alive.Add(n.Id);
            if (!_nodes.TryGetValue(n.Id, out var v))
            {
                // The cluster layout is built from the node id, and the tier colours are read once
                // here. Later frames only rescale and recolour this build.
                var (root, crystals, glow) = ModelFactory.CreateCrystalCluster(n.Id);
                root.Position = new Vector3((float)n.Center.X, 0, (float)n.Center.Y);
                int tier = Palette.CrystalTier(n, w.Data);
                v = new NodeView { Root = root, Crystals = crystals, Glow = glow, Full = Palette.Crystal(tier), FullGlow = Palette.CrystalGlow(tier) };
                AddChild(root);
                _nodes[n.Id] = v;
            }
            // The cluster is built for a 2×2 node; only its height follows the stock left.
            float size = n.Size / 2f, k = (float)n.Fraction;
            // Example: Size 4 and Fraction 0.5 give size 2 and a height scale of 2 × lerp(0.4, 1,
            // 0.5) = 1.4. At Fraction 0 the height scale is 0.8, while X and Z stay at 2.
            v.Root.Scale = new Vector3(size, size * Mathf.Lerp(CrystalMinHeight, 1f, k), size);
            // k = 1 shows the full tier colours and k = 0 shows the slate colours, with a linear
            // blend between.
            v.Glow.AlbedoColor = CrystalDull.Lerp(v.Full, k);
            v.Glow.Emission = CrystalDullGlow.Lerp(v.FullGlow, k);
        }
        foreach (var id in _nodes.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            _nodes[id].Root.QueueFree();
            _nodes.Remove(id);
        }
    }

    /// <summary>
    /// Cruise heights: skimmers fly at 2.8, stormrays at PyrelanceMuzzle (3.6), and everything else
    /// at 4.3. Anti-air shot heights and the lightning's fallback start point also use this.
    /// </summary>
    public static float FlyerAltitude(FlyerDef d) => d.Behavior switch
    {
        FlyerBehavior.Skimmer => 2.8f,
        FlyerBehavior.Stormray => PyrelanceMuzzle,
        _ => 4.3f, // bombers fly above the fortress band
    };

    private void SyncFlyers(World w, float dt)
    {
        var alive = new HashSet<int>();
        // Wall-clock seconds since the engine started, independent of sim speed. Used only for the
        // bob phase.
        var time = Time.GetTicksMsec() / 1000f;
        foreach (var f in w.Flyers)
        {
            if (f.Dead) continue;
            alive.Add(f.Id);
            if (!_flyers.TryGetValue(f.Id, out var v))
            {
                // Home may be null, and then no element is passed to the model factory.
                var home = w.GetStructure(f.HomeId);
                var model = ModelFactory.CreateFlyer(f.Def, Palette.Player(w.PlayerById(f.Owner).ColorIndex),
                    home?.Def.Element);
                // New flyers start low, at 0.35 for skimmers and 0.8 otherwise, and climb toward
                // FlyerAltitude through the smoothing below.
                v = new FlyerView
                {
                    Root = model.Root,
                    Model = model,
                    Def = f.Def,
                    Yaw = YawOf(f.Heading),
                    Altitude = f.Def.Behavior == FlyerBehavior.Skimmer ? 0.35f : 0.8f,
                };
                AddChild(v.Root);
                _flyers[f.Id] = v;
            }
            // _session is non-null here because _Process returned early otherwise.
            var p = Lerp(f.PrevPos, f.Pos, _session!.Alpha);
            var targetAlt = FlyerAltitude(f.Def);
            // Exponential smoothing with factor 1 − e^(−3·dt), which does not depend on frame
            // rate. At dt = 1/60 about 4.9% of the remaining height gap closes each frame.
            v.Altitude = Mathf.Lerp(v.Altitude, targetAlt, 1 - Mathf.Exp(-3 * dt));
            // The phase is offset by flyer id so that flyers do not bob in unison.
            var bob = f.Def.Behavior == FlyerBehavior.Skimmer
                ? 0.12f * Mathf.Sin(time * 9 + f.Id)   // jinking
                : 0.05f * Mathf.Sin(time * 2 + f.Id);  // hovering
            v.Root.Position = new Vector3((float)p.X, v.Altitude + bob, (float)p.Y);
            var targetYaw = YawOf(f.Heading);
            // Wrap gives the shortest signed turn. Example: target 3.0 and current −3.0 make a raw
            // difference of 6.0, which wraps to about −0.28, so the flyer turns through π instead
            // of going most of the way round.
            var delta = Mathf.Wrap(targetYaw - v.Yaw, -Mathf.Pi, Mathf.Pi) * (1 - Mathf.Exp(-5 * dt));
            v.Yaw += delta;
            // Bank target = −(yaw change per second) × 0.25, clamped to ±0.7 rad, then smoothed.
            // The Max keeps dt = 0 from dividing by zero.
            v.Roll = Mathf.Lerp(v.Roll, Mathf.Clamp(-delta / Mathf.Max(dt, 0.001f) * 0.25f, -0.7f, 0.7f),
                1 - Mathf.Exp(-4 * dt));
            v.Root.Rotation = new Vector3(0, v.Yaw, v.Roll);
            // Rotor-like parts spin at 12 rad/s around their own Y axis.
            foreach (var spin in v.Model.Spinners) spin.RotateY(dt * 12);
        }
        foreach (var id in _flyers.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            // Remove returns true only for marked carriers. Ghost then owns the node, and the Fx
            // system frees it when the fade ends.
            if (_bombRuns.Remove(id)) Ghost(_flyers[id]);  // spent bombers fly on and fade
            else _flyers[id].Root.QueueFree();
            _flyers.Remove(id);
        }
    }

    // A spent bomber flies on along its heading, climbs a little and fades out.
    private void Ghost(FlyerView view)
    {
        // Everything Ghost needs is captured here, because the FlyerView leaves _flyers right
        // after this call.
        var node = view.Root;
        var start = node.Position;
        // Sim speed times session speed, so the ghost keeps the pace the carrier had in play.
        var speed = (float)view.Def.Speed * _session!.Speed;
        // The unit vector that YawOf's convention points at: yaw 0 gives −Z.
        var forward = new Vector3(-Mathf.Sin(view.Yaw), 0, -Mathf.Cos(view.Yaw));
        // The geometry list is collected once, and the tick closure rewrites each member's
        // transparency every frame.
        var geometry = node.FindChildren("*", "GeometryInstance3D").OfType<GeometryInstance3D>().ToList();
        foreach (var g in geometry) g.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        var roll = view.Roll;
        // Life shrinks as Speed grows. The Max 0.1 keeps a near-zero Speed from making the life
        // huge, or infinite at 0.
        _fx.Add(new Fx
        {
            Node = node,
            Life = GhostSeconds / Mathf.Max(0.1f, _session.Speed),
            Tick = (fx, t) =>
            {
                // Distance uses Age in seconds times speed, while the climb is 0.9 × t², so the
                // rise speeds up toward the end.
                fx.Node.Position = start + forward * (speed * fx.Age) + Vector3.Up * (0.9f * t * t);
                // The nose pitches up to 0.25 rad and the bank unwinds to level as t goes from 0
                // to 1.
                fx.Node.Rotation = new Vector3(0.25f * t, view.Yaw, roll * (1 - t));
                // Opacity falls from 0.7 to 0, so transparency rises from 0.3 to 1.
                var a = GhostStartAlpha * (1 - t);
                foreach (var g in geometry) g.Transparency = 1 - a;
            },
        });
    }

    private void SyncProjectiles(World w)
    {
        var alive = new HashSet<int>();
        foreach (var p in w.Projectiles)
        {
            if (p.Dead) continue;
            alive.Add(p.Id);
            if (!_projectiles.TryGetValue(p.Id, out var node))
            {
                // A stormray strike spawns its lightning only once, on first sight. The empty
                // placeholder keeps the id in the map so later frames neither respawn the bolt nor
                // build a capsule.
                if (p.Kind == ProjectileKind.Aerial && p.Visual == "stormray")
                {
                    SpawnLightning(w, p);
                    node = new Node3D(); // FX live as children, so the invisible projectile tracks nothing else
                    AddChild(node);
                    _projectiles[p.Id] = node;
                }
            }
            // Still null only for a projectile first seen this frame that is not a stormray
            // strike. It gets a custom body, or failing that the cached look.
            if (node == null)
            {
            node = BuildCustomShot(p);
            if (node == null)
            {
                // Mesh and material come from the shared cache, so the only new object per shot is
                // the MeshInstance3D.
                var (mesh, material) = ShotLook(w, p);
                var inst = new MeshInstance3D { Mesh = mesh };
                inst.MaterialOverride = material;
                inst.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                node = inst;
            }
            AddChild(node);
            _projectiles[p.Id] = node;
            }
            var pos = Lerp(p.PrevPos, p.Pos, _session.Alpha);
            var y = ShotHeight;
            switch (p.Kind)
            {
                // Anti-air shots climb from muzzle height toward the target flyer's altitude as
                // the remaining gap shrinks against the whole path. Example: gap 2 and Traveled 6
                // give a fraction of 0.25, so y = lerp(altitude, 0.95, 0.25). If the target is
                // gone, gap 0 puts the shot at height 3.
                case ProjectileKind.AntiAir:
                    var air = w.GetFlyer(p.Target.Id);
                    var altitude = air != null ? FlyerAltitude(air.Def) : 3f;
                    var gap = air != null ? V2.Distance(p.Pos, air.Pos) : 0;
                    y = Mathf.Lerp(altitude, ShotHeight, (float)Math.Clamp(
                        gap / Math.Max(1, gap + p.Traveled), 0, 1));
                    break;
                // At FuseLeft 0.15 or more the shot sits at 3.0 and falls linearly to 0.6 at zero.
                case ProjectileKind.Aerial: // falls from above as its fuse runs down
                    y = 0.6f + 2.4f * (float)Math.Clamp(p.FuseLeft / 0.15, 0, 1);
                    break;
                // Starts at 4.3, the default flyer altitude, while FuseLeft is 0.5 or more, and
                // drops to 0.4 as the fuse runs out.
                case ProjectileKind.Bomb:
                    y = 0.4f + 3.9f * (float)Math.Clamp(p.FuseLeft / 0.5, 0, 1);
                    break;
            }
            node.Position = new Vector3((float)pos.X, y, (float)pos.Y);
            var dir = p.Dir;
            var flatDir = new Vector3((float)dir.X, 0, (float)dir.Y);
            // Falling shots point straight down, whatever their sim direction.
            if (p.Kind is ProjectileKind.Aerial or ProjectileKind.Bomb) flatDir = Vector3.Down;
            if (flatDir.LengthSquared() > 1e-6f)
            {
                // LookingAt needs an up vector that is not parallel to the aim. For aims within
                // about 18° of vertical, Forward is used instead.
                var reference = Math.Abs(flatDir.Normalized().Dot(Vector3.Up)) > 0.95f ? Vector3.Forward : Vector3.Up;
                // Scaled keeps the scale the node already has, such as a custom body's 1.15 or
                // 1.3, which assigning a bare Basis would reset.
                node.Basis = Basis.LookingAt(flatDir, reference).Scaled(node.Basis.Scale);
            }
            if (p.Kind == ProjectileKind.FirstContact)
            {
                // The ring widens linearly to 1.6× over its range, for example 1.3× halfway. Z
                // stays 1 because after RotatedToZ the ring's axis lies along the flight line.
                var grow = 1 + (float)(p.Traveled / Math.Max(1, p.MaxDistance)) * 0.6f;
                node.Scale = new Vector3(grow, grow, 1);
            }
            AnimateShot(p, node);
        }
        foreach (var id in _projectiles.Keys.Where(id => !alive.Contains(id)).ToList())
        {
            // The trail anchor goes with the shot so that a reused id starts a new trail.
            _projectiles[id].QueueFree();
            _projectiles.Remove(id);
            _shotLast.Remove(id);
        }
    }

    // One shared mesh+material per kind and visual: a capsule, or a ring for shrapnel.
    private (Mesh mesh, Material material) ShotLook(World w, Projectile p)
    {
        // Both Kind and Visual are in the key, so a FirstContact ring and a capsule with the same
        // visual get separate cache entries.
        var key = $"{p.Kind}:{p.Visual}";
        if (_shotLooks.TryGetValue(key, out var cached)) return cached;
        // The base id before any ':' suffix, so "crossfault:split" sizes and colours as
        // "crossfault" before the split override below.
        var id = p.Visual.Split(':')[0];
        // A unit def supplies the element. Two flyer visuals that are not unit ids map to Air and
        // Fire, and any other id gets no element.
        Element? element = w.Data.Units.TryGetValue(id, out var def) ? def.Element
            : id == "stormray" ? Element.Air
            : id == "ashwing" ? Element.Fire
            : null;
        Color color = Palette.ElementColor(element);
        float height = 0.55f, radius = 0.14f;
        switch (id)
        {
            case "pyrelance": height = 1.4f; radius = 0.42f; color = PyreHot; break;
            case "gale_repeater": height = 1.5f; radius = 0.075f; break;
            case "surge_driver": height = 0.8f; radius = 0.2f; break;
            case "cinderfan": height = 0.35f; radius = 0.13f; color = new Color("ffb347"); break;
            case "crossfault": height = 0.6f; radius = 0.26f; break;
            case "ashwing": height = 0.45f; radius = 0.32f; color = new Color("ff6a1a"); break;
        }
        // Split charges all take the same small capsule, whichever weapon they came from.
        if (p.Visual.EndsWith(":split")) { height = 0.35f; radius = 0.14f; }
        // The capsule height never drops below 2.05 × radius, so the body always covers its two
        // end caps. Example: ashwing, with radius 0.32, gets max(0.45, 0.656) = 0.656.
        Mesh mesh = p.Kind == ProjectileKind.FirstContact
            ? new TorusMesh { InnerRadius = 0.45f, OuterRadius = 0.6f, Rings = 24, RingSegments = 8 }
            : new CapsuleMesh { Radius = radius, Height = Math.Max(height, radius * 2.05f), RadialSegments = 8, Rings = 2 };
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = color, EmissionEnabled = true, Emission = color, EmissionEnergyMultiplier = 3,
        };
        // After this the cached mesh is an ArrayMesh with its axis along +Z, not the primitive
        // built above.
        mesh = RotatedToZ((PrimitiveMesh)mesh);
        if (p.Kind == ProjectileKind.FirstContact)
        {
            // Only the FirstContact ring is translucent, at alpha 0.7. Capsules stay opaque.
            material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            material.AlbedoColor = new Color(color, 0.7f);
        }
        return _shotLooks[key] = (mesh, material);
    }

    // Same data as CapsuleMesh/TorusMesh, but the local +Z is the long axis: a capsule's +Y tip
    // would otherwise leak past LookingAt's -Z aim as a ball at the shell's centre.
    private static ArrayMesh RotatedToZ(PrimitiveMesh src)
    {
        // The arrays are copied out, rotated and rebuilt into a new ArrayMesh.
        var arrays = src.GetMeshArrays();
        var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var normals = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
        // A quarter turn about X carries +Y onto +Z. Normals get the same pure rotation, so they
        // stay unit length and correct.
        var swap = new Basis(Vector3.Right, Mathf.Pi / 2);
        for (var i = 0; i < verts.Length; i++) { verts[i] = swap * verts[i]; normals[i] = swap * normals[i]; }
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.Tangent] = default; // stale for a shape that's been turned
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    private void SyncRubble(World w)
    {
        // Rubble has no dead flag. Being listed in w.Rubble is what keeps a pile drawn.
        var alive = new HashSet<(int, int, int)>();
        foreach (var r in w.Rubble)
        {
            var key = (r.X, r.Y, r.Size);
            alive.Add(key);
            if (!_rubble.TryGetValue(key, out var node))
            {
                node = BuildRubble(r);
                AddChild(node);
                _rubble[key] = node;
            }
            // Settle into the ground over the debris lifetime.
            var t = (float)Math.Clamp(1 - r.TimeLeft / 2, 0, 1);
            // TimeLeft of 2 or more leaves the pile at ground level, TimeLeft 1 sinks it 0.3, and
            // TimeLeft 0 sinks it 0.6. Only Y changes, because BuildRubble set X and Z.
            node.Position = new Vector3(node.Position.X, -t * 0.6f, node.Position.Z);
        }
        foreach (var key in _rubble.Keys.Where(k => !alive.Contains(k)).ToList())
        {
            _rubble[key].QueueFree();
            _rubble.Remove(key);
        }
    }

    private static Node3D BuildRubble(Rubble r)
    {
        // Centred on the footprint: a pile at tile (4, 6) with size 2 sits at (5, 0, 7).
        var node = new Node3D { Position = new Vector3(r.X + r.Size * 0.5f, 0, r.Y + r.Size * 0.5f) };
        // The seed depends only on X and Y, not Size, so rebuilding the same pile, for example
        // after Clear, lays out the same fragments.
        var rng = new Rng((ulong)(r.X * 73856093 ^ r.Y * 19349663)); // stable fragment layout
        var charred = ModelFactory.Mat(new Color("24272b"), 0.9f, 0.2f);
        var glowing = new StandardMaterial3D
        {
            AlbedoColor = new Color("ff7a2a"), EmissionEnabled = true,
            Emission = new Color("ff5a1a"), EmissionEnergyMultiplier = 1.2f,
        };
        var scorch = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(r.Size - 0.1f, 0.04f, r.Size - 0.1f) },
            Position = new Vector3(0, 0.02f, 0),
            MaterialOverride = ModelFactory.Mat(new Color("17191c"), 1f, 0f),
        };
        node.AddChild(scorch);
        // 4 + 2 × Size fragments, so size 2 gives 8. Indices 0, 5, 10 and so on use the glowing
        // material.
        var count = 4 + r.Size * 2;
        for (int i = 0; i < count; i++)
        {
            // Fragment centres fall within ±40% of the footprint size around the pile centre.
            var span = r.Size * 0.4f;
            var size = new Vector3((float)rng.Range(0.2, 0.7), (float)rng.Range(0.1, 0.45),
                (float)rng.Range(0.2, 0.7));
            // Each fragment's centre sits at 0.4 of its height, so its bottom dips a little below
            // the pile origin.
            var frag = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = size },
                Position = new Vector3((float)rng.Range(-span, span), size.Y * 0.4f,
                    (float)rng.Range(-span, span)),
                RotationDegrees = new Vector3((float)rng.Range(-25, 25), (float)rng.Range(0, 360),
                    (float)rng.Range(-25, 25)),
                MaterialOverride = i % 5 == 0 ? glowing : charred,
            };
            node.AddChild(frag);
        }
        return node;
    }

    // ---- events ---------------------------------------------------------------------

    private void OnEvents(IReadOnlyList<SimEvent> events)
    {
        // Events are handled in list order, so one batch can mark a carrier and spawn impacts
        // together.
        var w = _session!.World;
        foreach (var e in events)
        {
            switch (e)
            {
                case ImpactEvent im:
                    // Hits on flyers are drawn at 3.2 and all other hits at muzzle height.
                    var p = new Vector3((float)im.Pos.X, im.OnFlyer ? 3.2f : ShotHeight, (float)im.Pos.Y);
                    // An immune hit shows only a ring and skips every other effect.
                    if (im.Immune)
                    {
                        SpawnRing(p, new Color("9ff7ff"), 1.6f, 0.35f);
                        break;
                    }
                    var visual = im.Visual.Split(':')[0];
                    // An unblocked stormray hit draws nothing more, because SpawnLightning already
                    // placed its flash and ring.
                    if (visual == "stormray" && !im.Blocked) break; // the beam reads as the weapon
                    // ShotImpact gets the full visual, suffix included. Crossfault plays its own
                    // effect even when blocked. Other named weapons fall to the generic flash
                    // below when blocked, in the pale blocked colour.
                    if ((!im.Blocked || visual == "crossfault") && ShotImpact(im.Visual, p))
                        break; // its own impact dressing already played
                    var hitColor = im.Blocked ? new Color("e8f4ff") : ColorForVisual(w, visual);
                    var hitSize = visual switch
                    {
                        "pyrelance" => 1.6f,
                        "ashwing" => 2.2f,
                        _ => 0.6f,
                    };
                    SpawnFlash(p, hitColor, hitSize, visual == "ashwing" ? 0.45f : 0.2f);
                    break;
                case ShotEvent sh:
                    // An ashwing shot from a structure that still exists plays the rack launch. If
                    // the structure is gone, the event falls through to the checks below.
                    if (sh.Visual == "ashwing")
                        if (w.GetStructure(sh.SourceId) is { } rack)
                        {
                            AshdropLaunch(rack, sh.Dir);
                            break;
                        }
                    // Split charges fire straight from sh.From with no bore offset. The return
                    // value is ignored because no generic flash follows either way.
                    if (sh.Visual.EndsWith(":split"))
                        ShotMuzzle(sh.Visual, new Vector3((float)sh.From.X, ShotHeight, (float)sh.From.Y), new Vector3((float)sh.Dir.X, 0, (float)sh.Dir.Y));
                    else if (!w.Data.Flyers.ContainsKey(sh.Visual))
                    {
                        // Visuals that name a flyer def get no muzzle effect. Others need their
                        // source structure to place the muzzle, and are skipped if it is gone.
                        var source = w.GetStructure(sh.SourceId);
                        if (source == null) break;
                        // The muzzle sits 0.45 of the structure's size ahead of From along the
                        // shot, for example 0.9 for a size-2 structure.
                        var bore = source.Size * 0.45;
                        var from = new Vector3((float)sh.From.X, ShotHeight, (float)sh.From.Y);
                        var muzzle = from + new Vector3((float)sh.Dir.X, 0, (float)sh.Dir.Y) * (float)bore;
                        if (ShotMuzzle(sh.Visual, muzzle, new Vector3((float)sh.Dir.X, 0, (float)sh.Dir.Y))) break;
                        SpawnFlash(muzzle, ColorForVisual(w, sh.Visual),
                            sh.Visual == "pyrelance" ? 1.2f : 0.35f, 0.08f);
                    }
                    break;
                case StructureDestroyedEvent d:
                    // Footprint centre at height 0.8. Two stacked flashes, one in a fire colour
                    // and one in the structure's element colour, plus a burst of tumbling debris.
                    var c = new Vector3(d.X + d.Size * 0.5f, 0.8f, d.Y + d.Size * 0.5f);
                    var element = w.Data.Units.TryGetValue(d.DefId, out var def) ? def.Element : null;
                    SpawnFlash(c, new Color("ffb070"), d.Size * 0.9f, 0.5f);
                    SpawnFlash(c + Vector3.Up * 0.5f, Palette.ElementColor(element), d.Size * 0.6f, 0.3f);
                    SpawnDebris(c, d.Size);
                    break;
                case FlyerDestroyedEvent fd:
                    var fp = new Vector3((float)fd.Pos.X, 3, (float)fd.Pos.Y);
                    // Shot-down flyers flash. An Ashwing carrier that ends its run is marked so
                    // that SyncFlyers ghosts it instead of deleting it. Any other loss gets a
                    // small flash in the def's colour.
                    if (fd.ShotDown) SpawnFlash(fp, new Color("ffd0a0"), 1.2f, 0.3f);
                    else if (w.Data.Flyers.TryGetValue(fd.DefId, out var fdef)
                             && fdef.Behavior == FlyerBehavior.Ashwing)
                    {
                        _bombRuns.Add(fd.FlyerId); // spent carrier keeps flying off
                    }
                    else SpawnFlash(fp, ColorForVisual(w, fd.DefId), 0.7f, 0.4f);
                    break;
                case StructureCompletedEvent done:
                    // A flat ring in the owner's colour at ground level, sized to 0.8 of the
                    // footprint.
                    if (w.GetStructure(done.StructureId) is { } s)
                        SpawnRing(new Vector3((float)s.Center.X, 0.15f, (float)s.Center.Y),
                            Palette.Player(w.PlayerById(s.Owner).ColorIndex), s.Size * 0.8f, 0.5f, true);
                    break;
            }
        }
    }

    private static Color ColorForVisual(World w, string id)
    {
        // Unit ids give their element colour, or neutral when they have none. The two flyer
        // visuals are matched by name, and anything else is neutral.
        if (w.Data.Units.TryGetValue(id, out var u))
            return u.Element != null ? Palette.ElementColor(u.Element) : Palette.Neutral;
        return id switch { "stormray" => Palette.Air, "ashwing" => Palette.Fire, _ => Palette.Neutral };
    }

    private static StandardMaterial3D FxMat(Color c)
    {
        // Each call returns a new material because each effect's tick fades its own alpha. A
        // shared material would fade every effect that used it.
        return new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = c,
            EmissionEnabled = true,
            Emission = c,
            EmissionEnergyMultiplier = 2.5f,
            NoDepthTest = false,
        };
    }

    public void SpawnFlash(Vector3 pos, Color color, float size, float life)
    {
        // The sphere has diameter 1, so Scale equals the flash's diameter.
        var mat = FxMat(color);
        var node = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 12, Rings = 6 },
            MaterialOverride = mat,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(node);
        _fx.Add(new Fx
        {
            Node = node,
            Life = life,
            Tick = (f, t) =>
            {
                // The diameter grows from 0.4 to 1.2 × size while alpha drops from 1 to 0.
                // Example: size 1.6 runs from 0.64 to 1.92.
                var s = size * (0.4f + 0.8f * t);
                f.Node.Scale = new Vector3(s, s, s);
                mat.AlbedoColor = new Color(color, 1 - t);
            },
        });
    }

    // The stormray's lightning: a jagged streak from the nearest stormray down to its target,
    // a fresh jitter each strike, pooled as one node's children and flickering as it dies away.
    private void SpawnLightning(World w, Projectile p)
    {
        // The fallback start is 3 above the strike point, used when the owner has no living
        // stormray.
        var from = new Vector3((float)p.Pos.X, 3f, (float)p.Pos.Y);
        var best = double.MaxValue;
        foreach (var f in w.Flyers)
        {
            // Picks the nearest living stormray belonging to the shot's owner. Ties keep the first
            // one found.
            if (f.Dead || f.Owner != p.Owner || f.Def.Id != "stormray") continue;
            var d = V2.Distance(f.Pos, p.Pos);
            if (d >= best) continue;
            best = d;
            from = _flyers.TryGetValue(f.Id, out var view)
                ? view.Root.Position // where it is drawn, not its sim corner
                : new Vector3((float)f.Pos.X, FlyerAltitude(f.Def), (float)f.Pos.Y);
        }
        from += Vector3.Down * 0.25f; // bolt leaves the underside, not drawn through the model
        // The landing point is spread within ±0.42 of the target structure's size, or of 1 when
        // the target is not a structure.
        var half = (w.GetStructure(p.Target.Id)?.Size ?? 1) * 0.42f; // within the charred node
        var to = new Vector3((float)p.Pos.X + Rand(-half, half), 0.55f, (float)p.Pos.Y + Rand(-half, half));
        var lines = new List<(Vector3[] pts, float weight)>();
        // Seven segments make eight points. Only the six inner points are jittered, so the bolt
        // still meets both ends exactly.
        var main = Jagged(from, to, 7, 0.5f);
        lines.Add((main, 1f));
        // A 55% chance of one fork, branching from point 2, 3 or 4 of the main path, because
        // Next(3) gives 0 to 2.
        if (_boltRng.NextDouble() < 0.55)
        {
            // The tip drops 0.6 to 1.3 below the fork point and spreads up to 1.1 sideways.
            var fork = main[2 + _boltRng.Next(3)];
            var tip = fork + new Vector3(Rand(-1.1f, 1.1f), -Rand(0.6f, 1.3f), Rand(-1.1f, 1.1f));
            lines.Add((Jagged(fork, tip, 3, 0.25f), 0.55f));
        }
        // The same lines are built twice: a thin bright core at half-width 0.06 and a wide glow at
        // 0.2 behind it.
        var core = new MeshInstance3D { Mesh = BoltMesh(lines, 0.06f), MaterialOverride = BoltMat(new Color("f4fbff")) };
        core.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        var glowMat = BoltMat(new Color(Palette.Air, 0.55f));
        var glow = new MeshInstance3D { Mesh = BoltMesh(lines, 0.2f), MaterialOverride = glowMat };
        glow.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        var root = new Node3D();
        root.AddChild(glow);
        root.AddChild(core);
        // Freeing the empty placeholder when the projectile ends does not cut the bolt short.
        AddChild(root); // registered directly: knows its own life rather than a shared node's
        var coreMat = (StandardMaterial3D)core.MaterialOverride;
        _fx.Add(new Fx
        {
            Node = root,
            Life = LightningLife,
            Tick = (f, t) =>
            {
                // Example: at t = 0.4 the fade is 0.25 × (1 − 0.16) = 0.21, and at t = 0.6 it is
                // 0.64. The glow keeps its 0.55 ceiling below the core.
                var flicker = t > 0.35f && t < 0.5f ? 0.25f : 1; // the classic double-blink
                var fade = flicker * (1 - t * t); // hot then gone
                coreMat.AlbedoColor = new Color(coreMat.AlbedoColor, fade);
                glowMat.AlbedoColor = new Color(glowMat.AlbedoColor, 0.55f * fade);
            },
        });
        // A small flash and a flat ring mark where the bolt lands.
        SpawnFlash(to, new Color("dff6ff"), 0.9f, 0.18f);
        SpawnRing(to + Vector3.Up * 0.05f, Palette.Air, 1.1f, 0.22f, true);
    }

    /// <summary>
    /// Uniform in [a, b). Every effect that calls it shares the single _boltRng.
    /// </summary>
    private float Rand(float a, float b) => a + (float)_boltRng.NextDouble() * (b - a);

    // Segmented path between two points with perpendicular-ish jitter on the middle knots.
    private Vector3[] Jagged(Vector3 a, Vector3 b, int segments, float jitter)
    {
        // segments + 1 points. For example, 3 segments give 4 points, of which points 1 and 2 are
        // jittered.
        var pts = new Vector3[segments + 1];
        for (var i = 0; i <= segments; i++)
        {
            // Vertical jitter is scaled to 0.4 of the horizontal jitter, which keeps the path
            // fairly flat across its run.
            pts[i] = a.Lerp(b, (float)i / segments);
            if (i > 0 && i < segments)
                pts[i] += new Vector3(Rand(-jitter, jitter), Rand(-jitter, jitter) * 0.4f, Rand(-jitter, jitter));
        }
        return pts;
    }

    // Two crossed quads per segment (no end caps), widened by each line's weight.
    private static ArrayMesh BoltMesh(List<(Vector3[] pts, float weight)> lines, float halfWidth)
    {
        // Every line adds up to two quads per segment, one for each seed axis. A line with fewer
        // than two points adds nothing.
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var (pts, weight) in lines)
            for (var i = 0; i + 1 < pts.Length; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                var axis = (b - a).Normalized();
                foreach (var seed in (Vector3[])[Vector3.Right, Vector3.Back])
                {
                    // The seed minus its projection onto the segment, which leaves a vector at
                    // right angles to it.
                    var side = seed - axis * seed.Dot(axis); // perpendicular to the segment
                    // A seed nearly parallel to the segment is skipped, so a segment along X or Z
                    // gets only one quad.
                    if (side.LengthSquared() < 1e-4f) continue;
                    // The half-width is halfWidth × weight, so a 0.55-weight fork at 0.06 is 0.066 wide
                    // in total.
                    side = side.Normalized() * halfWidth * weight;
                    st.AddVertex(a - side); st.AddVertex(a + side); st.AddVertex(b + side);
                    st.AddVertex(a - side); st.AddVertex(b + side); st.AddVertex(b - side);
                }
            }
        return st.Commit();
    }

    /// <summary>
    /// Additive, double-sided and without depth test, so bolts and cracks glow through whatever
    /// they cross.
    /// </summary>
    private static StandardMaterial3D BoltMat(Color c) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled, // both windings: a flat streak can't be culled right
        NoDepthTest = true,   // drawn over the node struck, even from above
        RenderPriority = 10,  // and above the terrain it flashes across
        AlbedoColor = c,
    };

    private void SpawnRing(Vector3 pos, Color color, float size, float life, bool flat = false)
    {
        var mat = FxMat(color);
        var node = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.42f, OuterRadius = 0.5f, Rings = 32 },
            MaterialOverride = mat,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // The torus lies flat in XZ. Non-flat rings are stood up by a quarter turn about X.
        if (!flat) node.Rotation = new Vector3(Mathf.Pi / 2, 0, 0);
        AddChild(node);
        _fx.Add(new Fx
        {
            Node = node,
            Life = life,
            Tick = (f, t) =>
            {
                // The diameter grows from 0.3 to 1.3 × size. Flat rings keep Y scale at 1 so the
                // tube stays thin.
                var s = size * (0.3f + 1f * t);
                f.Node.Scale = new Vector3(s, flat ? 1 : s, s);
                mat.AlbedoColor = new Color(color, 1 - t);
            },
        });
    }

    private void SpawnDebris(Vector3 center, int size)
    {
        // A new unseeded Random on each call, so debris never repeats between explosions.
        var rng = new Random();
        // One material serves all pieces of a burst, because debris only shrinks and never changes
        // colour.
        var metal = ModelFactory.Mat(Palette.MetalMid, 0.6f, 0.6f);
        // 6 + size pieces, so a size-3 structure throws 9.
        for (int i = 0; i < 6 + size; i++)
        {
            var piece = 0.15f + (float)rng.NextDouble() * 0.3f;
            var node = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(piece, piece, piece) },
                MaterialOverride = metal,
                Position = center,
            };
            AddChild(node);
            // Horizontal speed runs from −1 to 1 and upward speed from 1.2 to 2.7, all scaled by
            // 2.5 + 0.3 × size.
            var velocity = new Vector3((float)rng.NextDouble() * 2 - 1, 1.2f + (float)rng.NextDouble() * 1.5f,
                (float)rng.NextDouble() * 2 - 1) * (2.5f + size * 0.3f);
            var spin = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble()) * 10f;
            _fx.Add(new Fx
            {
                Node = node,
                Life = 1.1f,
                Velocity = velocity,
                Tick = (f, t) =>
                {
                    // Motion integrates the real frame delta, while t drives only the shrink.
                    var dt = (float)GetProcessDeltaTime();
                    f.Velocity += Vector3.Down * 14 * dt; // particle-only gravity
                    var p = f.Node.Position + f.Velocity * dt;
                    // At the floor, height is clamped to 0.05 and all velocity drops to 30% on
                    // every such frame, so pieces skid and settle instead of bouncing.
                    if (p.Y < 0.05f) { p.Y = 0.05f; f.Velocity *= 0.3f; }
                    f.Node.Position = p;
                    f.Node.Rotation += spin * dt;
                    f.Node.Scale = Vector3.One * (1 - t * t);
                },
            });
        }
    }

    private void UpdateFx(float dt)
    {
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = _fx.Count - 1; i >= 0; i--)
        {
            var f = _fx[i];
            f.Age += dt;
            // The tick runs before the expiry check, so every effect gets a final tick at t = 1 on
            // the frame it is freed.
            var t = Mathf.Clamp(f.Age / f.Life, 0f, 1f);
            f.Tick(f, t);
            if (f.Age >= f.Life)
            {
                f.Node.QueueFree();
                _fx.RemoveAt(i);
            }
        }
    }

    // ---- helpers --------------------------------------------------------------------

    public static V2 Lerp(V2 a, V2 b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    // Godot forward is -Z; sim Y maps to +Z.
    public static float YawOf(V2 dir) => Mathf.Atan2(-(float)dir.X, -(float)dir.Y);

    /// <summary>
    /// Each step of Facing turns −90° about Y, so value 2 gives −π.
    /// </summary>
    public static float FacingYaw(Facing f) => -Mathf.Pi / 2 * (int)f;

    // A plain or airbeam shot of the given visual.
    private static bool IsShot(Projectile p, string id)
        => p.Visual == id && p.Kind is ProjectileKind.Direct or ProjectileKind.AntiAir;
    /// <summary>
    /// Both the main charge and its split count as crossfault shots.
    /// </summary>
    private static bool IsFault(Projectile p)
        => p.Visual is "crossfault" or "crossfault:split";

    // Shots that get a hand-built body; null means the generic capsule still does the job.
    private Node3D? BuildCustomShot(Projectile p)
    {
        // The order is pyrelance, tidewatch, then crossfault. IsShot limits the first two to
        // Direct and AntiAir kinds, so other kinds with those visuals get the generic look.
        if (IsShot(p, "pyrelance")) return BuildPyreMissile();
        if (IsShot(p, "tidewatch_array")) return BuildTideOrb();
        if (IsFault(p)) return BuildFaultSlug(p.Visual == "crossfault");
        return null;
    }

    // Flown nose-first along -Z (the aim): long casing, an aft nozzle that burns while it's
    // in flight, swept fins. Pose is fixed; the trail emitter adds flame and smoke.
    private static Node3D BuildPyreMissile()
    {
        // Parts are laid along Z with the nose at −Z, matching the −Z aim that SyncProjectiles
        // sets.
        var root = new Node3D();
        var tilt = new Vector3(-Mathf.Pi / 2, 0, 0); // +Y cylinder axis onto -Z, the nose
        var casing = ModelFactory.Mat(new Color("4a3a30"), 0.5f, 0.6f);
        Part(root, new CylinderMesh { TopRadius = 0.13f, BottomRadius = 0.13f, Height = 0.9f, RadialSegments = 10 },
            casing, Vector3.Zero, tilt);
        // The nozzle band sits at z 0.12, inside the casing, which runs from z −0.45 to 0.45.
        Part(root, new CylinderMesh { TopRadius = 0.145f, BottomRadius = 0.145f, Height = 0.08f, RadialSegments = 10 },
            Glow(PyreFlame, 3), new Vector3(0, 0, 0.12f), tilt); // nozzle band glowing still
        Part(root, new CylinderMesh { TopRadius = 0, BottomRadius = 0.13f, Height = 0.4f, RadialSegments = 10 },
            Glow(new Color("ffd27a"), 2.5f), new Vector3(0, 0, -0.65f), tilt); // warhead tip
        // Four fins at right angles, each 0.19 off the axis near the tail. The roll of a + π/2
        // turns each fin's thin side toward the axis.
        for (int i = 0; i < 4; i++)
        {
            var a = i * Mathf.Pi / 2;
            Part(root, new BoxMesh { Size = new Vector3(0.03f, 0.2f, 0.28f) }, casing,
                new Vector3(Mathf.Cos(a) * 0.19f, Mathf.Sin(a) * 0.19f, 0.32f), Vector3.Zero)
                .Rotation = new Vector3(0, 0, a + Mathf.Pi / 2);
        }
        // AnimateShot finds this node by the name "Plume", and renaming it stops the flicker. It
        // starts at the casing's tail, z 0.45.
        var plume = new Node3D { Name = "Plume", Position = new Vector3(0, 0, 0.45f) };
        root.AddChild(plume);
        var backwards = new Vector3(Mathf.Pi / 2, 0, 0); // +Y cone onto +Z, flame streaming aft
        // Two additive cones, an outer flame and an inner hot core, with their tips turned toward
        // +Z behind the missile.
        Part(plume, new CylinderMesh { TopRadius = 0, BottomRadius = 0.22f, Height = 1.1f, RadialSegments = 10 },
            Additive(PyreFlame, 0.85f), new Vector3(0, 0, 0.55f), backwards);
        Part(plume, new CylinderMesh { TopRadius = 0, BottomRadius = 0.12f, Height = 0.6f, RadialSegments = 10 },
            Additive(PyreHot, 1), new Vector3(0, 0, 0.3f), backwards);
        // SyncProjectiles keeps this scale through the Scaled call when it sets the aim.
        root.Scale = Vector3.One * 1.15f; // reads at a glance during the flight
        return root;
    }

    // The defensive pulse: clear pearl core inside a translucent shell.
    private static Node3D BuildTideOrb()
    {
        var root = new Node3D();
        Part(root, new SphereMesh { Radius = 0.17f, Height = 0.34f, RadialSegments = 12, Rings = 6 },
            Glow(TideCore, 4), Vector3.Zero, Vector3.Zero);
        // Built new for every orb, so AnimateShot can pulse one orb's alpha without touching
        // another's.
        var shell = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(TideShell, 0.5f), EmissionEnabled = true, Emission = TideShell,
            EmissionEnergyMultiplier = 1.5f,
        };
        // AnimateShot finds the shell by the name "Shell".
        Part(root, new SphereMesh { Radius = 0.38f, Height = 0.76f, RadialSegments = 16, Rings = 8 },
            shell, Vector3.Zero, Vector3.Zero).Name = "Shell";
        return root;
    }

    // Glowing core spinning about its long axis with three rock plates around it, and one or
    // two green rings around the body. The split charge is drawn smaller than the main one.
    private static Node3D BuildFaultSlug(bool main)
    {
        var root = new Node3D();
        // AnimateShot rolls "Spin" about Z, and the rings outside it stay unrotated.
        var body = new Node3D { Name = "Spin" };
        root.AddChild(body);
        // A quarter turn about X lays the torus axis along Z, so the rings encircle the flight
        // path.
        var tilt = new Vector3(Mathf.Pi / 2, 0, 0);
        // The core is stretched 1.6× along Z into a slug shape.
        Part(body, new SphereMesh { Radius = 0.22f, Height = 0.44f, RadialSegments = 6, Rings = 3 },
            Glow(FaultCore, 3.5f), Vector3.Zero, Vector3.Zero).Scale = new Vector3(0.85f, 0.85f, 1.6f);
        var rock = ModelFactory.Mat(FaultRock, 0.9f, 0.15f);
        // Three plates 120° apart at radius 0.2, each rolled so that its flat face looks toward
        // the axis.
        for (int i = 0; i < 3; i++)
        {
            var a = i * Mathf.Tau / 3;
            Part(body, new BoxMesh { Size = new Vector3(0.2f, 0.09f, 0.56f) }, rock,
                new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.2f, new Vector3(0, 0, a - Mathf.Pi / 2));
        }
        // The main charge gets two rings at z −0.2 and 0.26, and the split gets one at the centre.
        // They are named Ring0 and Ring1, which AnimateShot looks up by name.
        var bands = main ? new[] { -0.2f, 0.26f } : new[] { 0f };
        for (int i = 0; i < bands.Length; i++)
            Part(root, new TorusMesh { InnerRadius = 0.3f, OuterRadius = 0.36f, Rings = 20, RingSegments = 6 },
                Additive(FaultGlow, 0.9f), new Vector3(0, 0, bands[i]), tilt).Name = $"Ring{i}";
        // The split charge is drawn at 0.75 and the main charge at 1.3.
        root.Scale = Vector3.One * (main ? 1.3f : 0.75f);
        return root;
    }

    /// <summary>
    /// Returns the instance so callers can set a name, scale or rotation afterwards.
    /// </summary>
    private static MeshInstance3D Part(Node3D parent, Mesh mesh, Material mat, Vector3 pos, Vector3 rot)
    {
        var inst = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = pos, Rotation = rot,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        parent.AddChild(inst);
        return inst;
    }

    /// <summary>
    /// Opaque and unshaded. The emission energy sets how hot the part reads.
    /// </summary>
    private static StandardMaterial3D Glow(Color c, float energy) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = c, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = energy,
    };

    /// <summary>
    /// A lighter-blended, alpha-faded material. Each call returns its own instance.
    /// </summary>
    private static StandardMaterial3D Additive(Color c, float alpha) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled, // flattened shells are seen edge-on
        AlbedoColor = new Color(c, alpha),
    };

    // Per-frame life for the shots that carry one: the pyrelance flickers its plume, the
    // tidewatch shell wobbles and pulses, and the crossfault spins while its rings beat.
    // Each also lays a trail behind it. Everything else is the capsule.
    private void AnimateShot(Projectile p, Node3D node)
    {
        // Crossrail shots keep the generic capsule body and get only the contrail.
        bool pyre = IsShot(p, "pyrelance");
        bool tide = IsShot(p, "tidewatch_array");
        bool fault = IsFault(p);
        bool rail = IsShot(p, "crossrail");
        if (!pyre && !tide && !fault && !rail) return;
        float now = Time.GetTicksMsec() / 1000f;
        var at = node.Position;
        if (pyre)
        {
            var plume = node.GetNodeOrNull<Node3D>("Plume");
            if (plume != null)
            {
                // The plume gets a new random length and width on every frame.
                float flare = Rand(0.75f, 1.3f), throttle = Rand(0.9f, 1.1f); // two shots never burn alike
                plume.Scale = new Vector3(throttle, throttle, flare);
            }
        }
        if (tide)
        {
            var shell = node.GetNodeOrNull<MeshInstance3D>("Shell");
            if (shell != null)
            {
                // The phase comes from the shot id, so orbs fired together still wobble
                // differently.
                float phase = p.Id * 1.7f;
                shell.Scale = new Vector3(1 + 0.1f * Mathf.Sin(now * 47 + phase),
                    1 + 0.1f * Mathf.Sin(now * 39 + phase + 1.7f),
                    1 + 0.1f * Mathf.Sin(now * 53 + phase + 3.1f));
                // The shell alpha pulses between 0.28 and 0.56.
                if (shell.MaterialOverride is StandardMaterial3D m)
                    m.AlbedoColor = new Color(TideShell, 0.42f + 0.14f * Mathf.Sin(now * 61 + phase));
            }
        }
        if (fault)
        {
            var spin = node.GetNodeOrNull<Node3D>("Spin");
            // The spin angle comes straight from the clock, not accumulated, so it does not depend
            // on frame rate.
            if (spin != null) spin.Rotation = new Vector3(0, 0, now * 9 + p.Id);
            // Stops at the first missing RingN, so however many rings BuildFaultSlug made get
            // animated.
            for (int i = 0; ; i++)
            {
                var gyro = node.GetNodeOrNull<Node3D>($"Ring{i}");
                if (gyro == null) break;
                // i × π puts neighbouring rings in opposite phase. The scale swings between 0.72
                // and 1.28.
                gyro.Scale = Vector3.One * (1 + 0.28f * Mathf.Sin(now * 32 + i * Mathf.Pi + p.Id));
            }
        }
        // A shot's first frame has no anchor, so it only records its position below.
        if (_shotLast.TryGetValue(p.Id, out var prev))
        {
            var gap = prev.DistanceTo(at);
            var spacing = pyre ? 0.2f : tide ? 0.16f : 0.3f; // bubble spacing along the path
            // Capped at 14 particles per frame. Example: a pyrelance that moved 0.9 gets 4 puffs,
            // and one that moved 5 gets 14.
            int gaps = rail ? 0 : Math.Min(14, (int)(gap / spacing));
            // Until a whole spacing has been covered the last point stays where the trail left it.
            if (!rail && gaps == 0) return;
            // The basis Z is the tail direction, because the shot aims along −Z.
            var aft = node.Basis.Z.Normalized();

            // The contrail spans from the last frame to this one in segments of about 0.45, at
            // most 8. Example: a gap of 1 gives ceil(2.22) = 3 streaks. Rail shots have gaps = 0,
            // so the loop below adds nothing for them.
            if (rail && gap > 1e-3f) // dragged contrail across the frame, over the shot itself
            {
                var segs = Math.Min(8, (int)Math.Ceiling(gap / 0.45f));
                for (int s = 0; s < segs; s++)
                {
                    var th = Rand(0.55f, 1.45f);
                    var ta = prev.Lerp(at, (float)s / segs) + aft * 0.3f;
                    var tb = prev.Lerp(at, (float)(s + 1) / segs) + aft * 0.3f;
                    SpawnStreak(ta, tb, RailVapour, 0.1f * th, 0.3f * th, Rand(0.4f, 0.65f), Rand(0.26f, 0.36f));
                }
            }
            // Two axes at right angles to the flight line, used to place the tidewatch arcs. Right
            // is the fallback for a vertical flight line.
            var up = aft.Cross(Vector3.Up);
            if (up.LengthSquared() < 1e-4f) up = Vector3.Right;
            up = up.Normalized();
            var right = up.Cross(aft).Normalized();
            for (int g = 1; g <= gaps; g++)
            {
                // g runs from 1 to gaps, so points fall evenly between the anchor (excluded) and
                // the current position (included).
                var gp = prev.Lerp(at, (float)g / gaps);
                if (pyre) // smoke puffs along the path behind
                {
                    var behind = gp + aft * 0.55f + Jitter(0.07f);
                    SpawnPuff(behind, Jitter(0.4f) + Vector3.Up * 0.5f, new Color(PyreTrail, 0.7f), PyreEmber,
                        0.32f, 0.8f, Rand(0.22f, 0.38f), true);
                }
                else if (fault)
                {
                    bool big = p.Visual == "crossfault";
                    SpawnPuff(gp + aft * 0.3f + Jitter(0.08f), Jitter(0.35f), new Color(FaultDust, big ? 0.55f : 0.4f),
                        new Color(FaultDust, 0), big ? 0.16f : 0.1f, big ? 0.42f : 0.26f, Rand(0.25f, 0.4f), false);
                    // On every second point, a small additive spark in the glow colour.
                    if (g % 2 == 0) SpawnPuff(gp + Jitter(0.15f), Jitter(0.8f), FaultGlow,
                        new Color(FaultGlow, 0), 0.07f, 0.02f, 0.25f, true); // the charge's own glow leaking out
                }
                else // tide ring: bows curling past the flanks, alternating
                {
                    // Two puffs on opposite sides of the path. The pair rotates with time and with
                    // the point's index along the path.
                    float spin = now * 28 + g * 1.1f;
                    for (int arc = 0; arc < 2; arc++)
                    {
                        var a = spin + arc * Mathf.Pi;
                        var side = (up * Mathf.Cos(a) + right * Mathf.Sin(a)) * 0.2f;
                        SpawnPuff(gp + aft * 0.2f + side, side * 1.5f, new Color(TideMist, 0.55f),
                            new Color(TideShell, 0), 0.14f, 0.32f, 0.16f, false);
                    }
                }
            }
        }
        _shotLast[p.Id] = at;
    }

    // A shot leaving the barrel. True when a named weapon supplied its own push and glow, so the
    // caller skips the generic flash.
    private bool ShotMuzzle(string visual, Vector3 muzzle, Vector3 dir)
    {
        switch (visual)
        {
            case "pyrelance": // flash and a burst of hot smoke
                // The flash is raised to 1.35 and pushed 2.25 ahead, regardless of the muzzle
                // position that was passed in.
                muzzle = new Vector3(muzzle.X, 1.35f, muzzle.Z) + dir * 2.25f; // clear of the node's own top
                SpawnFlash(muzzle, PyreHot, 1.2f, 0.1f);
                for (int i = 0; i < 6; i++)
                    SpawnPuff(muzzle + Jitter(0.15f), dir * Rand(1, 3) + Jitter(1.2f), PyreHot, PyreEmber,
                        0.4f, 0.9f, Rand(0.25f, 0.4f), true);
                return true;
            case "tidewatch_array": // flash and an expanding halo
                SpawnFlash(muzzle, TideCore, 0.5f, 0.08f);
                SpawnHalo(muzzle + dir * 0.2f, dir, TideShell, 0.35f, 1.5f, 0.2f);
                return true;
            case "crossfault": // flash, halo and a puff of dust
                SpawnFlash(muzzle, FaultCore, 0.6f, 0.1f);
                SpawnHalo(muzzle + dir * 0.2f, dir, FaultGlow, 0.3f, 1.2f, 0.18f);
                for (int i = 0; i < 4; i++)
                    SpawnPuff(muzzle + Jitter(0.2f), dir * Rand(0.5f, 1.5f) + Jitter(0.6f),
                        new Color(FaultDust, 0.6f), new Color(FaultDust, 0), 0.2f, 0.5f, Rand(0.3f, 0.45f), false);
                return true;
            case "crossfault:split": // lighter halo only
                SpawnHalo(muzzle + dir * 0.3f, dir, FaultGlow, 0.2f, 0.75f, 0.15f);
                return true;
            // False sends the caller on to its generic flash.
            default:
                return false;
        }
    }

    // Impact dressing for the three named weapons, split charges included. True when one played.
    private bool ShotImpact(string visual, Vector3 pos)
    {
        switch (visual)
        {
            case "pyrelance": // cook-off: flash, fireball and upward embers
                SpawnFlash(pos, PyreHot, 1.7f, 0.22f);
                // All impact rings are flat at ground height, whatever height the hit was at.
                SpawnRing(pos with { Y = 0.12f }, PyreFlame, 2.6f, 0.38f, true);
                for (int i = 0; i < 12; i++)
                {
                    var upAng = i * Mathf.Tau / 12 + Rand(-0.2f, 0.2f);
                    var vel = new Vector3(Mathf.Cos(upAng), 0, Mathf.Sin(upAng)) * Rand(2, 3.5f) + Vector3.Up * Rand(0.5f, 1.5f);
                    SpawnPuff(pos + vel * 0.05f, vel, PyreHot, PyreEmber, 0.45f, 0.95f, Rand(0.35f, 0.55f), true);
                }
                // Six heavier sparks are thrown high and pulled down by gravity 12.
                for (int i = 0; i < 6; i++)
                    SpawnPuff(pos, Jitter(3) + Vector3.Up * Rand(3, 5), new Color("ffd27a"), PyreEmber,
                        0.1f, 0.05f, Rand(0.5f, 0.8f), true, gravity: 12);
                return true;
            case "tidewatch_array": // rim snuffed, mist left lying where it hit
                SpawnFlash(pos, TideCore, 1f, 0.14f);
                // The sheet and ring sit 0.3 below the hit but never below 0.12 and 0.14. A ground
                // hit at 0.95 puts them at 0.65.
                SpawnSheet(pos with { Y = Math.Max(0.12f, pos.Y - 0.3f) }, TideMist, 3.4f, 0.35f);
                SpawnRing(pos with { Y = Math.Max(0.14f, pos.Y - 0.3f) }, TideShell, 2.4f, 0.28f, true);
                for (int i = 0; i < 10; i++)
                {
                    var spAng = Rand(0, Mathf.Tau);
                    var vel = new Vector3(Mathf.Cos(spAng), 0, Mathf.Sin(spAng)) * Rand(1.5f, 3.5f) + Vector3.Up * Rand(2, 4);
                    SpawnPuff(pos, vel, new Color(TideMist, 0.9f), new Color(TideShell, 0), 0.12f, 0.07f,
                        Rand(0.35f, 0.55f), false, gravity: 12);
                }
                return true;
            case "crossfault":
            case "crossfault:split": // jagged fracture, rock chips and glowing sparks
                // The main charge gets a bigger flash, longer and more numerous cracks, a ground
                // ring, and more chips and sparks than the split.
                bool main = visual == "crossfault";
                SpawnFlash(pos, FaultCore, main ? 1f : 0.5f, main ? 0.14f : 0.1f);
                SpawnFracture(pos, main ? 7 : 4, main ? 1.4f : 0.75f, main ? 0.34f : 0.24f);
                if (main) SpawnRing(pos with { Y = 0.12f }, FaultGlow, 1.8f, 0.3f, true);
                // Rock chips fly outward and upward and fall under gravity 14.
                for (int i = 0; i < (main ? 9 : 4); i++)
                {
                    var flatDir = new Vector3(Rand(-1, 1), 0, Rand(-1, 1));
                    var vel = flatDir.Normalized() * Rand(1.5f, 3.5f) + Vector3.Up * Rand(2, 4.5f);
                    SpawnPuff(pos, vel, FaultRock, FaultDust, Rand(0.1f, 0.18f), 0.06f, Rand(0.45f, 0.65f), false, gravity: 14);
                }
                for (int i = 0; i < (main ? 6 : 3); i++)
                    SpawnPuff(pos, Jitter(3) + Vector3.Up * 1.5f, FaultGlow, new Color(FaultGlow, 0),
                        0.09f, 0.03f, Rand(0.25f, 0.4f), true, gravity: 6);
                return true;
            default:
                return false;
        }
    }

    // Charge break: jagged cracks shoot outward from the hit as the glow fizzles.
    private void SpawnFracture(Vector3 pos, int cracks, float len, float life)
    {
        var lines = new List<(Vector3[] pts, float weight)>();
        for (int i = 0; i < cracks; i++)
        {
            // Cracks are spaced evenly around the hit, each angle nudged by up to ±0.35 rad.
            var ang = i * Mathf.Tau / cracks + Rand(-0.35f, 0.35f);
            // A Y value from −0.25 to 0.9 before normalizing, so most cracks slant upward.
            var dir = new Vector3(Mathf.Cos(ang), Rand(-0.25f, 0.9f), Mathf.Sin(ang)).Normalized();
            // Each crack reaches 0.6 to 1.1 of len in 3 segments, which gives 4 points. Its jitter
            // grows with len.
            var path = Jagged(Vector3.Zero, dir * len * Rand(0.6f, 1.1f), 3, len * 0.13f);
            lines.Add((path, 1));
            if (Rand(0, 1) < 0.5f) // side crack off the main one
            {
                // A side crack branches from point 2 of 4 and runs 0.4 of len.
                var fork = path[2];
                lines.Add((Jagged(fork, fork + (dir + Jitter(0.8f)).Normalized() * len * 0.4f, 2, len * 0.08f), 0.6f));
            }
        }
        // These materials belong to this fracture alone, because the tick rewrites their alpha.
        var coreMat = BoltMat(FaultCore);
        var glowMat = BoltMat(new Color(FaultGlow, 0.65f));
        var root = new Node3D { Position = pos };
        root.AddChild(new MeshInstance3D { Mesh = BoltMesh(lines, 0.1f), MaterialOverride = glowMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        root.AddChild(new MeshInstance3D { Mesh = BoltMesh(lines, 0.028f), MaterialOverride = coreMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        AddChild(root);
        _fx.Add(new Fx
        {
            Node = root,
            Life = life,
            Tick = (f, t) =>
            {
                // Scale grows from 0.25 to 1 by t = 0.25, then holds.
                f.Node.Scale = Vector3.One * Mathf.Min(1f, 0.25f + t * 3); // shoots out, then holds
                // Brightness holds at full until t = 0.25 and then falls linearly to 0 at t = 1.
                var flicker = t < 0.25f ? 1f : 1f - (t - 0.25f) / 0.75f;
                coreMat.AlbedoColor = new Color(FaultCore, flicker);
                glowMat.AlbedoColor = new Color(FaultGlow, 0.65f * flicker);
            },
        });
    }

    // Random offset, centred, within a cube of half-size r.
    private Vector3 Jitter(float r) => new(Rand(-r, r), Rand(-r, r), Rand(-r, r));

    // ---- Ashdrop --------------------------------------------------------------------

    // The launch out of the rack: a streak of flame clearing the tube, flashes, a ground ring,
    // burning bits falling away astern and smoke rising from the open mouths.
    private void AshdropLaunch(Structure rack, V2 facing)
    {
        // Every point below is measured from the rack's centre along the launch direction.
        var c = new Vector3((float)rack.Center.X, 0, (float)rack.Center.Y);
        var dir = new Vector3((float)facing.X, 0, (float)facing.Y);
        // The mouth sits behind the centre, at −dir, and the streak runs forward to pop, 1.6 ahead
        // and 1.45 up.
        var mouth = c - dir * 0.45f + Vector3.Up * ShotHeight;       // at the opening
        var pop = c + dir * 1.6f + Vector3.Up * 1.45f;               // tube clear
        var astern = c - dir * 0.55f + Vector3.Up * 1.85f;           // where the pieces fall away
        // A wide flame streak that fades within 0.35 s.
        SpawnStreak(mouth, pop, PyreFlame, 0.35f, 0.6f, 0.9f, 0.35f);
        SpawnFlash(pop, PyreHot, 1.5f, 0.22f);
        SpawnFlash(astern, PyreFlame, 1.2f, 0.3f);
        SpawnRing(c + Vector3.Up * 0.36f, PyreFlame, 4.2f, 0.6f, true);
        for (int i = 0; i < 8; i++) // the burning bits, over a small arc like any fall-away
            SpawnPuff(astern + Jitter(0.15f), Vector3.Up * Rand(2, 3.5f) - dir * Rand(0.3f, 1) + Jitter(0.5f),
                new Color(PyreFlame, 0.8f), PyreEmber, 0.3f, Rand(0.7f, 1f), Rand(0.3f, 0.5f), true);
        for (int i = 0; i < 8; i++) // smoke streamers from the open mouths
            SpawnPuff(astern + Vector3.Up * Rand(0.1f, 0.5f) + Jitter(0.2f),
                Vector3.Up * Rand(1.4f, 2.6f) + Jitter(0.3f), new Color(AshSmoke, 0.75f), AshSmokeLate,
                0.45f, Rand(1.6f, 2.2f), Rand(1.6f, 2.2f), false);
    }

    // A drifting, expanding, fading burst. gravity>0 reads as a spark with weight.
    private void SpawnPuff(Vector3 pos, Vector3 vel, Color c0, Color c1, float s0, float s1,
        float life, bool additive, float gravity = 0)
    {
        // Each puff gets its own material, because its tick rewrites the colour.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
            AlbedoColor = c0,
        };
        var node = new MeshInstance3D
        {
            Mesh = PuffMesh,
            MaterialOverride = mat,
            Position = pos,
            Scale = Vector3.One * s0,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(node);
        _fx.Add(new Fx
        {
            Node = node,
            Life = life,
            Velocity = vel,
            Tick = (f, t) =>
            {
                var dt = (float)GetProcessDeltaTime();
                // Gravity is applied before drag. With gravity 0 a puff only drifts and slows.
                f.Velocity += Vector3.Down * gravity * dt;
                // Drag removes min(1, 3·dt) of the velocity each frame, about 5% at 60 fps.
                f.Velocity *= 1 - Mathf.Min(1f, 3 * dt);
                f.Node.Position += f.Velocity * dt;
                f.Node.Scale = Vector3.One * Mathf.Lerp(s0, s1, t);
                var c = c0.Lerp(c1, t);
                // The RGB blends from c0 to c1, but alpha always fades from c0's own alpha to 0.
                // The alpha of c1 plays no part.
                mat.AlbedoColor = new Color(c, c0.A * (1 - t));
            },
        });
    }

    // A stretched sphere between two points that widens and fades.
    private void SpawnStreak(Vector3 a, Vector3 b, Color color, float w0, float w1, float alpha, float life)
    {
        // A zero-length span leaves nothing to orient, so a and b are expected to differ.
        var d = b - a;
        var len = d.Length() * 1.6f;              // extends past the ends for overlap joints
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(color, alpha),
        };
        var node = new MeshInstance3D
        {
            Mesh = StreakMesh,
            MaterialOverride = mat,
            Position = (a + b) * 0.5f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // Rotates the sphere's Y axis onto the span. A nearly vertical span already lies along Y
        // either way, so the rotation is skipped.
        if (Math.Abs(d.Normalized().Dot(Vector3.Up)) < 0.999f)
            node.Quaternion = new Quaternion(Vector3.Up, d.Normalized());
        // The length stays fixed for the streak's whole life, and only the width eases from w0 to
        // w1.
        node.Scale = new Vector3(w0, len, w0);
        AddChild(node);
        _fx.Add(new Fx
        {
            Node = node,
            Life = life,
            Tick = (f, t) =>
            {
                var wd = Mathf.Lerp(w0, w1, t);
                f.Node.Scale = new Vector3(wd, len, wd);
                mat.AlbedoColor = new Color(color, alpha * (1 - t));
            },
        });
    }

    // Ring ripple facing along the shot: expands and fades.
    private void SpawnHalo(Vector3 pos, Vector3 dir, Color color, float s0, float s1, float life)
    {
        // Turns the ring's Y axis onto dir, so the halo faces along the shot.
        var mat = FxMat(color);
        var node = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.4f, OuterRadius = 0.5f, Rings = 24 },
            MaterialOverride = mat,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // A zero or vertical direction leaves the ring flat in XZ.
        if (dir.LengthSquared() > 1e-4f && Math.Abs(dir.Normalized().Dot(Vector3.Up)) < 0.999f)
            node.Quaternion = new Quaternion(Vector3.Up, dir.Normalized());
        AddChild(node);
        _fx.Add(new Fx
        {
            Node = node,
            Life = life,
            Tick = (f, t) =>
            {
                // Ease-out: u = 0.75 at t = 0.5, so the halo expands most of the way early.
                var u = 1 - (1 - t) * (1 - t); // ease
                var sd = Mathf.Lerp(s0, s1, u);
                f.Node.Scale = new Vector3(sd, sd, sd);
                mat.AlbedoColor = new Color(color, 0.9f * (1 - t));
            },
        });
    }

    // Quenched pool: a thin flat disc that widens rather than rises.
    private void SpawnSheet(Vector3 pos, Color color, float size, float life)
    {
        // Each sheet gets its own material for its fade.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(color, 0.5f),
        };
        var node = new MeshInstance3D
        {
            Mesh = SheetMesh,
            MaterialOverride = mat,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(node);
        _fx.Add(new Fx
        {
            Node = node,
            Life = life,
            Tick = (f, t) =>
            {
                // A cubic ease-out, so the sheet reaches 0.875 of its spread by t = 0.5. Alpha
                // fades as 0.5 × (1 − t)².
                var u = 1 - (1 - t) * (1 - t) * (1 - t);
                var wd = Mathf.Lerp(0.3f, size, u);
                f.Node.Scale = new Vector3(wd, 1, wd);
                mat.AlbedoColor = new Color(color, 0.5f * (1 - t) * (1 - t));
            },
        });
    }
}
