/*
 * Builds the 3D node tree for every unit and flyer, plus decorative crystal clusters, as a
 * UnitModel whose hook lists (Meshes, GlowMaterials, Spinners, Doors, Blinkers, Turret) other code
 * animates and recolours. Each request first looks for a baked .glb keyed by the definition's Id,
 * through a cache that remembers misses too. If one exists, FromGlb instantiates it and finds
 * hooks by node name and recolours surfaces by material name. Otherwise a private Builder
 * assembles primitive meshes, registering them in the same hook lists and giving its materials the
 * same "Team"/"Glow" names, so both paths produce models that downstream code treats alike.
 */
using System;
using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

// Models are baked glTF (.glb) under res://assets/models/<unitId>.glb. Material names mark their role:
//   "Team*" = Team colour     "Glow*" = element glow     otherwise = metal.
// When no asset exists, a procedural placeholder is built from primitives instead.
public static class ModelFactory
{
    /// <summary>
    /// One entry per unit or flyer Id, including null for ids with no asset, so the file-system
    /// check runs once per id; a .glb that appears after its first miss is not picked up while this
    /// static lives.
    /// </summary>
    private static readonly Dictionary<string, PackedScene?> GlbCache = new();

    public const float NodeModelSize = 2f;

    // Fraction of a door's size it slides open by.
    public static float DoorTravel = 0.9f;

    /// <summary>
    /// Nodejack models are the only ones rescaled after building: a footprint of 4 gives a uniform
    /// scale of 2, a footprint of 3 gives 1.5, and this applies to baked and placeholder models
    /// alike.
    /// </summary>
    public static UnitModel CreateUnit(UnitDef def, Color team)
    {
        var model = Build(def, team);
        if (def.Role == InfraRole.Nodejack)
            model.Root.Scale = Vector3.One * (def.Footprint / 2f);
        return model;
    }

    /// <summary>
    /// The element colour is resolved before the asset lookup because both the glTF path and the
    /// placeholder path need it for their glow materials.
    /// </summary>
    private static UnitModel Build(UnitDef def, Color team)
    {
        var element = Palette.ElementColor(def.Element);
        var scene = LoadGlb(def.Id);
        if (scene != null) return FromGlb(scene, team, element);

        var b = new Builder(team, element);
        BuildPlaceholder(b, def);
        return b.Model;
    }

    /// <summary>
    /// Width leaves a 0.2 margin on each side of the footprint, e.g. footprint 3 gives a 2.6-wide
    /// base. Core units are handled first and return early, so the role switch below never sees
    /// them.
    /// </summary>
    private static void BuildPlaceholder(Builder b, UnitDef def)
    {
        var footprint = def.Footprint;
        var width = footprint - 0.4f;
        var root = b.Root;

        if (def.Category == UnitCategory.Core)
        {
            // Hub: plinth + 4 buttresses with glow bars + glowing core + two orbit rings + mast + Team cap and ring.
            b.Mesh(root, new CylinderMesh { TopRadius = footprint * 0.42f, BottomRadius = footprint * 0.48f, Height = 1f, RadialSegments = 8 }, new Vector3(0, 0.5f, 0), b.MetalDark);
            // Each of the four buttresses is offset footprint*0.26 along -Z and then turned by i
            // quarter turns, so with footprint 4 they sit 1.04 from the centre on the four sides;
            // the matching Y rotation swings each box's long Z axis to point outward.
            for (var i = 0; i < 4; i++)
            {
                var buttress = b.Box(root, Vector3.Zero, new Vector3(1.3f, 1.6f, footprint * 0.42f), b.MetalMid);
                buttress.Position = new Vector3(0, 1.4f, 0) + Quat(i) * new Vector3(0, 0, -footprint * 0.26f);
                buttress.Rotation = new Vector3(0, i * Mathf.Pi / 2f, 0);
                // The glow bar uses the same offset and copies the buttress rotation, so it lies
                // along the top of its buttress.
                var glowBar = b.Box(root, Vector3.Zero, new Vector3(0.25f, 0.12f, footprint * 0.38f), b.Glow(1.5f));
                glowBar.Position = new Vector3(0, 2.25f, 0) + Quat(i) * new Vector3(0, 0, -footprint * 0.26f);
                glowBar.Rotation = buttress.Rotation;
            }
            b.Sphere(root, new Vector3(0, 3.4f, 0), 1.05f, b.Glow(1.4f));
            // The two orbit rings hang from separate Spin pivots at the core's centre; their
            // speeds 1 and -0.7, stored as "speed" metadata, have opposite signs, and the tori are
            // tilted differently so the rings do not overlap.
            var spin = b.Spin(root, new Vector3(0, 3.4f, 0), 1f);
            b.Mesh(spin, new TorusMesh { InnerRadius = 1.6f, OuterRadius = 1.8f, Rings = 32 }, Vector3.Zero, b.MetalLight).RotationDegrees = new Vector3(70, 0, 0);
            var spin2 = b.Spin(root, new Vector3(0, 3.4f, 0), -0.7f);
            b.Mesh(spin2, new TorusMesh { InnerRadius = 2.15f, OuterRadius = 2.35f, Rings = 32 }, Vector3.Zero, b.MetalMid).RotationDegrees = new Vector3(0, 0, 60);
            b.Mesh(root, new CylinderMesh { TopRadius = 0.15f, BottomRadius = 0.25f, Height = 1f }, new Vector3(0, 4.7f, 0), b.MetalMid);
            b.Box(root, new Vector3(0, 5.3f, 0), new Vector3(1.2f, 0.2f, 1.2f), b.Team);
            // This Team ring is footprint*0.485 in radius, just wider than the plinth's 0.48
            // bottom radius, so it shows as a coloured band around the plinth.
            b.Mesh(root, new CylinderMesh { TopRadius = footprint * 0.485f, BottomRadius = footprint * 0.485f, Height = 0.12f, RadialSegments = 8 }, new Vector3(0, 0.75f, 0), b.Team);
            return;
        }

        switch (def.Role)
        {
            case InfraRole.Relay:    // backup node: plinth + pylon + glowing top + spinning arms.
                Base(b, width, 0.35f);
                b.Mesh(root, new CylinderMesh { TopRadius = 0.16f, BottomRadius = 0.28f, Height = 1.9f }, new Vector3(0, 1.3f, 0), b.MetalMid);
                b.Sphere(root, new Vector3(0, 2.35f, 0), 0.42f, b.Glow(3f));
                var spin = b.Spin(root, new Vector3(0, 2.35f, 0), 1f);
                for (var i = 0; i < 3; i++)
                {
                    var arm = b.Box(spin, Vector3.Zero, new Vector3(0.12f, 0.6f, 0.35f), b.MetalLight);
                    // Quat(i * 4/3) turns by i*4/3 quarter turns, i.e. 0, 120 and 240 degrees,
                    // spreading the three arms evenly; the Y rotation on the next line uses the
                    // same i*2π/3 so each arm faces outward.
                    arm.Position = Quat(i * 4f / 3) * new Vector3(0, 0, -0.75f);
                    arm.Rotation = new Vector3(0, i * Mathf.Pi * 2f / 3f, 0.3f);
                }
                break;

            case InfraRole.Nodejack: // transport node (landing pad): 4 diagonal fins + pad + Team band + top launch light.
                for (var i = 0; i < 4; i++)
                {
                    var fin = b.Box(root, Vector3.Zero, new Vector3(0.35f, 1.3f, 0.35f), b.MetalMid);
                    // i%2 picks the X side and i<2 picks the Z side, giving the four corners at
                    // ±0.8; the rotation tilts each fin's top in toward the centre.
                    fin.Position = new Vector3((i % 2 == 0 ? -1 : 1) * 0.8f, 0.6f, (i < 2 ? -1 : 1) * 0.8f);
                    fin.Rotation = new Vector3((i < 2 ? -1 : 1) * 0.35f, 0, (i % 2 == 0 ? 1 : -1) * 0.35f);
                }
                b.Box(root, new Vector3(0, 1.35f, 0), new Vector3(1.1f, 0.3f, 1.1f), b.MetalDark);
                b.Box(root, new Vector3(0, 1.55f, 0), new Vector3(1.15f, 0.08f, 1.15f), b.Team);
                b.Mesh(root, new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.22f, Height = 0.5f }, new Vector3(0, 1.85f, 0), b.Glow(2.2f));
                break;

            case InfraRole.Beacon: // high tower: plinth + 4 braces + tall mast with a spinning Team band and a top light.
                Base(b, width, 0.4f);
                for (var i = 0; i < 4; i++)
                {
                    var leg = b.Box(root, Vector3.Zero, new Vector3(0.45f, 1.6f, 0.45f), b.MetalMid);
                    leg.Position = new Vector3((i % 2 == 0 ? -1 : 1) * 1.3f, 1f, (i < 2 ? -1 : 1) * 1.3f);
                    leg.Rotation = new Vector3((i < 2 ? 1 : -1) * 0.3f, 0, (i % 2 == 0 ? -1 : 1) * 0.3f);
                }
                b.Mesh(root, new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.4f, Height = 5f }, new Vector3(0, 2.9f, 0), b.MetalLight);
                var lightBand = b.Spin(root, new Vector3(0, 5.4f, 0), 0.8f);
                b.Box(lightBand, new Vector3(0, 0, -0.5f), new Vector3(1f, 0.7f, 0.08f), b.Team);
                b.Box(lightBand, new Vector3(0, 0, 0.5f), new Vector3(1f, 0.7f, 0.08f), b.Team);
                b.Sphere(root, new Vector3(0, 5.4f, 0), 0.3f, b.Glow(3f));
                break;

            default:
                // Roles not listed above fall through here; a definition that is neither a tower
                // nor has a weapon gets no placeholder geometry, only the empty root.
                if (def.IsTower) BuildTower(b, def, width);
                else if (def.Weapon != null) BuildWeapon(b, def, def.Weapon, width);
                break;
        }
    }

    /// <summary>gltf/glb scene cache; null entry = asset missing (procedural fallback).</summary>
    private static PackedScene? LoadGlb(string id)
    {
        // A cached null returns immediately, so a missing asset is reported as null without
        // touching the disk again.
        if (GlbCache.TryGetValue(id, out var cached)) return cached;
        var path = "res://assets/models/" + id + ".glb";
        var packed = ResourceLoader.Exists(path) ? GD.Load<PackedScene>(path) : null;
        GlbCache[id] = packed;
        return packed;
    }

    /// <summary>Instance a baked glTF unit: Team* materials get the player Team colour + faint emission,
    ///  Glow* materials get the element colour; Turret/Spin*/Door*/Blink* pivots are promoted to the UnitModel hooks.</summary>
    private static UnitModel FromGlb(PackedScene scene, Color team, Color glow)
    {
        // One instance per call, so every model built from the same cached PackedScene has its own
        // nodes.
        var root = scene.Instantiate<Node3D>();
        var model = new UnitModel { Root = root };
        // Depth-first walk from the root itself. The name checks form one if/else chain, so a node
        // matches at most one hook, but the mesh check below runs independently, so a Door or Spin
        // mesh still gets its materials recoloured.
        void Walk(Node n)
        {
            if (n is Node3D nd)
            {
                var nm = nd.Name.ToString();
                // The name must be exactly "Turret"; if several match, the last one visited wins.
                if (nm == "Turret") model.Turret = nd;
                else if (nm.StartsWith("Spin")) model.Spinners.Add(nd);
                else if (nm.StartsWith("Door"))
                {
                    // Door nodes that are not meshes are skipped, since the slide distance comes
                    // from the mesh's bounding box.
                    if (nd is MeshInstance3D dm)
                    {
                        var wall = nd.Position;
                        var size = dm.GetAabb().Size;
                        // The door slides along whichever horizontal axis its position is farther
                        // out on, away from the centre. Example: position (2, 0, 0.5) with AABB
                        // width 1.2 and DoorTravel 0.9 gives slide (1.08, 0, 0), so it travels
                        // from (2,0,0.5) to (3.08,0,0.5). A door exactly at the origin gets
                        // Sign(0) = 0 and does not move. DoorTravel is read here, so changing it
                        // affects only models built afterwards.
                        var slide = Mathf.Abs(wall.X) >= Mathf.Abs(wall.Z)
                            ? new Vector3(Mathf.Sign(wall.X) * size.X * DoorTravel, 0, 0)
                            : new Vector3(0, 0, Mathf.Sign(wall.Z) * size.Z * DoorTravel);
                        model.Doors.Add((nd, wall, wall + slide));
                    }
                }
                else if (nm.StartsWith("Blink")) { model.Blinkers.Add(nd); nd.Visible = false; }
            }
            // The property pattern also skips mesh instances that have no mesh assigned.
            if (n is MeshInstance3D { Mesh: { } mesh } mi)
            {
                model.Meshes.Add(mi);
                for (var s = 0; s < mesh.GetSurfaceCount(); s++)
                {
                    // Only StandardMaterial3D surfaces are recoloured; any other material type, or
                    // an empty slot, keeps its original look.
                    if (mesh.SurfaceGetMaterial(s) is not StandardMaterial3D src) continue;
                    // An empty name matches neither prefix, so the surface is left as metal.
                    // "Team" is tested first, so a name starting with it is never treated as glow.
                    var role = src.ResourceName ?? "";
                    if (role.StartsWith("Team"))
                    {
                        // The material is copied and applied as an instance override, so the
                        // shared mesh resource stays untouched and units with different team
                        // colours do not overwrite each other.
                        var m = (StandardMaterial3D)src.Duplicate(false);
                        m.AlbedoColor = team.Darkened(0.15f);
                        m.EmissionEnabled = true; m.Emission = team; m.EmissionEnergyMultiplier = 0.6f;
                        mi.SetSurfaceOverrideMaterial(s, m);
                    }
                    else if (role.StartsWith("Glow"))
                    {
                        var glass = role.Contains("Glass");
                        var m = (StandardMaterial3D)src.Duplicate(false);
                        // Only the colour channels are replaced; the source alpha is kept so
                        // transparent glass stays transparent.
                        m.AlbedoColor = new Color(glow, src.AlbedoColor.A);
                        m.EmissionEnabled = true; m.Emission = glow;
                        var neutral = glow == Palette.Neutral;
                        // Energy is chosen in order: names containing "Glass" get 0.45 whatever
                        // the element, then the neutral palette colour gets 0.9, and everything
                        // else 2.2.
                        m.EmissionEnergyMultiplier = glass ? 0.45f : neutral ? 0.9f : 2.2f;
                        mi.SetSurfaceOverrideMaterial(s, m);
                        // Registered so later code can retint or pulse every glow surface of this
                        // unit through one list; Team copies are not registered.
                        model.GlowMaterials.Add(m);
                    }
                }
            }
            foreach (var child in n.GetChildren())
                Walk(child);
        }
        Walk(root);
        return model;
    }

    /// <summary>
    /// A null element is passed straight to Palette.ElementColor, so the glow colour for
    /// element-less flyers depends on that method.
    /// </summary>
    public static UnitModel CreateFlyer(FlyerDef def, Color team, Element? element)
    {
        var glow = Palette.ElementColor(element);
        var scene = LoadGlb(def.Id);
        if (scene != null) return FromGlb(scene, team, glow);

        var b = new Builder(team, glow);

        // There is no default branch: a behaviour not listed here produces a model with only its
        // empty root.
        switch (def.Behavior)
        {
            case FlyerBehavior.Skimmer:
                b.Sphere(b.Root, new Vector3(0, 0, 0), 0.22f, b.MetalMid);
                b.Box(b.Root, new Vector3(0, -0.15f, 0), new Vector3(0.08f, 0.25f, 0.08f), b.MetalDark);
                var spin = b.Spin(b.Root, new Vector3(0, 0.2f, 0), 1f);
                b.Box(spin, Vector3.Zero, new Vector3(1.1f, 0.03f, 0.1f), b.MetalLight);
                b.Box(spin, Vector3.Zero, new Vector3(0.1f, 0.03f, 1.1f), b.MetalLight);
                b.Sphere(b.Root, new Vector3(0, -0.05f, -0.2f), 0.08f, b.Glow(2f));
                b.Box(b.Root, new Vector3(0, 0.05f, 0.25f), new Vector3(0.3f, 0.05f, 0.1f), b.Team);
                break;
            case FlyerBehavior.Stormray:
                // A unit sphere squashed by scale into a flat ellipsoid about 2.2 wide, 0.18 tall
                // and 1.1 deep.
                b.Scaled(b.Root, new SphereMesh { Radius = 0.5f, Height = 1f }, Vector3.Zero, new Vector3(2.2f, 0.18f, 1.1f), b.MetalLight);
                b.Box(b.Root, new Vector3(0, 0.06f, 0), new Vector3(1.6f, 0.04f, 0.12f), b.Glow(2.5f));
                b.Box(b.Root, new Vector3(0, 0.08f, 0.35f), new Vector3(0.5f, 0.05f, 0.25f), b.Team);
                b.Box(b.Root, new Vector3(0, 0, 0.7f), new Vector3(0.08f, 0.05f, 0.6f), b.MetalMid);
                break;
            case FlyerBehavior.Ashwing:
                var wedge = new PrismMesh { Size = new Vector3(1.1f, 1.2f, 0.25f) };
                // The prism is pitched -90 degrees so its point, which PrismMesh builds along +Y,
                // lies in the horizontal plane as a flat wedge.
                b.Mesh(b.Root, wedge, Vector3.Zero, b.MetalDark).RotationDegrees = new Vector3(-90, 0, 0);
                b.Box(b.Root, new Vector3(0, 0.05f, 0.45f), new Vector3(0.5f, 0.1f, 0.12f), b.Glow(3f));
                b.Box(b.Root, new Vector3(0, 0.15f, 0.1f), new Vector3(0.2f, 0.05f, 0.4f), b.Team);
                break;
        }

        return b.Model;
    }

    /// <summary>Decorative cluster of crystal shards grown out of one node (not gameplay-relevant). The base
    /// crystal's material returns too, so building states can tint it.</summary>
    public static (Node3D root, List<MeshInstance3D> crystals, StandardMaterial3D baseMat) CreateCrystalCluster(int seed)
    {
        // The same seed always produces the same layout, because every random value below comes
        // from one Rng seeded here and drawn in a fixed order.
        var root = new Node3D();
        // The lit shards all share this one material, which is why returning it lets callers tint
        // the whole cluster at once.
        var crystalMat = Mat(new Color("8fe9ff"), 0.15f, 0.2f);
        crystalMat.EmissionEnabled = true;
        crystalMat.Emission = new Color("7fdfff");
        crystalMat.EmissionEnergyMultiplier = 1.6f;
        var rockMat = Mat(new Color("1d2833"), 0.4f, 0.3f);
        var crystals = new List<MeshInstance3D>();
        var rng = new Rng((ulong)seed);

        void Crystal(float height, float dist, float ang, float lean, StandardMaterial3D m)
        {
            // Height is jittered, but the base radius below uses the nominal height, so shards of
            // one nominal size keep the same thickness.
            var h = height * (float)rng.Range(0.88, 1.12);
            var baseR = 0.1f + 0.08f * height;
            // The cylinder is centred on its position, so with y = 0.45h its base sits 0.05h below
            // the origin and the shard reads as sunk slightly into the plate.
            var shard = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.0f, BottomRadius = baseR, Height = h, RadialSegments = 5 },
                Position = new Vector3(Mathf.Cos(ang) * dist, h * 0.45f, Mathf.Sin(ang) * dist),
            };
            var t = lean + rng.Range(-6, 6);               // jittered outward lean, random yaw
            // Splitting the lean as sin(ang) on X and -cos(ang) on Z tilts the shard's top away
            // from the cluster centre along its own direction; the centre shard has lean 0, so it
            // only gets the ±6 degree jitter.
            shard.RotationDegrees = new Vector3(Mathf.Sin(ang) * t, rng.Range(0, 360), -Mathf.Cos(ang) * t);
            shard.MaterialOverride = m;
            root.AddChild(shard);
            crystals.Add(shard);
        }

        // Shared low rock plate the crystals sit on (one per cluster, ~2.2 m wide).
        var plate = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 1.05f, BottomRadius = 1.1f, Height = 0.08f, RadialSegments = 7 },
            Position = new Vector3(0, 0.04f, 0)
        };
        // The plate uses the rock material and is added to root but not to the crystals list.
        plate.MaterialOverride = rockMat;
        root.AddChild(plate);

        // One random rotation applied to both rings, so the whole pattern turns with the seed
        // while the rings keep their relative offset.
        var patternOffset = (float)rng.Range(0.0, Mathf.Tau);

        // Centre crystal: the tallest, upright.
        Crystal(1.75f, 0.0f, 0f, 0f, crystalMat);

        // Inner ring of four around the centre, leaning 12deg; one of them unlit.
        var innerH = new[] { 1.25f, 1.15f, 1.05f, 1.00f };
        // Four shards 90 degrees apart, each nudged up to 0.25 rad, at radius 0.38 to 0.46; index
        // 2 uses the rock material but still goes into the crystals list.
        for (var i = 0; i < innerH.Length; i++)
            Crystal(innerH[i], 0.38f + (float)rng.Range(0.0, 0.08),
                    patternOffset + i * Mathf.Tau / innerH.Length + (float)rng.Range(-0.25, 0.25), 12f,
                    i == 2 ? rockMat : crystalMat);

        // Second, shorter ring rotated off the first (22deg lean), a few unlit shards mixed in.
        var outerH = new[] { 1.00f, 0.95f, 0.90f, 0.85f, 0.80f, 0.75f, 0.70f };
        for (var i = 0; i < outerH.Length; i++)
        {
            // Because 3 and 7 share no factor, order takes each slot 0..6 exactly once
            // (0,3,6,2,5,1,4), so the falling heights are scattered around the ring instead of
            // descending in a spiral. Slots 1 and 4 (i = 5 and 6) get the rock material.
            var order = (i * 3) % outerH.Length;            // visit shards out of angular order
            Crystal(outerH[i], 0.72f + (float)rng.Range(0.0, 0.12),
                    patternOffset + 0.40f + order * Mathf.Tau / outerH.Length + (float)rng.Range(-0.15, 0.15), 22f,
                    order % 3 == 1 ? rockMat : crystalMat);
        }
        // The crystals list holds every shard, including the rock-material ones, in creation
        // order.
        return (root, crystals, crystalMat);
    }

    /// <summary>
    /// Accumulates a placeholder model: every helper both parents its node and records it in the
    /// matching UnitModel list, so callers only place geometry.
    /// </summary>
    private sealed class Builder
    {
        public readonly UnitModel Model;
        /// <summary>
        /// These four materials are created once per builder and shared by every mesh that uses
        /// them, so changing one recolours all its surfaces on this model.
        /// </summary>
        public readonly StandardMaterial3D MetalDark, MetalMid, MetalLight, Team;
        private readonly Color _glow;

        public Node3D Root => Model.Root;

        public Builder(Color team, Color glow)
        {
            Model = new UnitModel { Root = new Node3D() };
            _glow = glow;
            MetalDark = Mat(Palette.MetalDark, 0.55f, 0.6f);
            MetalMid = Mat(Palette.MetalMid, 0.45f, 0.7f);
            MetalLight = Mat(Palette.MetalLight, 0.35f, 0.8f);
            // Mirrors the values FromGlb applies to baked Team surfaces (darkened 0.15 albedo,
            // emission at 0.6), so both paths look alike.
            Team = Mat(team.Darkened(0.15f), 0.5f, 0.3f);
            Team.EmissionEnabled = true;
            Team.Emission = team;
            Team.EmissionEnergyMultiplier = 0.6f;
            Team.ResourceName = "Team";                    // same name prefix as the baked glTF materials.
        }

        /// <summary>Element-coloured glow material, registered in the model's glow list.</summary>
        public StandardMaterial3D Glow(float energy, float alpha = 1f)
        {
            // Unlike the shared metals, each call makes a new material, so each glow part can
            // carry its own energy and be driven separately through GlowMaterials.
            var m = Mat(_glow, 0.2f, 0.0f);
            m.ResourceName = "Glow";                       // same name prefix as the baked glTF materials.
            m.EmissionEnabled = true;
            m.Emission = _glow;
            m.EmissionEnergyMultiplier = energy;
            // Transparency is enabled only for alpha below 1; the default alpha of 1 leaves the
            // material opaque.
            if (alpha < 1f)
            {
                m.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                m.AlbedoColor = new Color(_glow, alpha);
            }
            Model.GlowMaterials.Add(m);
            return m;
        }

        public MeshInstance3D Mesh(Node3D parent, Mesh mesh, Vector3 pos, Material mat)
        {
            // MaterialOverride applies to every surface of the mesh, which suits these
            // single-surface primitives.
            var mi = new MeshInstance3D { Mesh = mesh, Position = pos };
            mi.MaterialOverride = mat;
            parent.AddChild(mi);
            Model.Meshes.Add(mi);
            return mi;
        }

        public MeshInstance3D Box(Node3D parent, Vector3 pos, Vector3 size, Material mat) =>
            Mesh(parent, new BoxMesh { Size = size }, pos, mat);

        public MeshInstance3D Sphere(Node3D parent, Vector3 pos, float r, Material mat) =>
            Mesh(parent, new SphereMesh { Radius = r, Height = r * 2, RadialSegments = 16, Rings = 8 }, pos, mat);

        public MeshInstance3D Scaled(Node3D parent, Mesh mesh, Vector3 pos, Vector3 scale, Material mat)
        {
            var mi = Mesh(parent, mesh, pos, mat);
            // Scale is set after Mesh() has added the node, so any caller reading Meshes sees the
            // same instance with its final scale.
            mi.Scale = scale;
            return mi;
        }

        public Node3D Turret(Node3D parent, Vector3 pos)
        {
            // Named "Turret" to match the name FromGlb looks for. Calling this twice on one
            // builder leaves Model.Turret pointing at the second node.
            var node = new Node3D { Name = "Turret", Position = pos };
            parent.AddChild(node);
            Model.Turret = node;
            return node;
        }

        public Node3D Spin(Node3D parent, Vector3 pos, float speed = 1f)
        {
            var node = new Node3D { Name = "Spin", Position = pos };
            // Speed travels as node metadata under "speed"; negative values are used above for the
            // opposite direction.
            node.SetMeta("speed", speed);
            parent.AddChild(node);
            Model.Spinners.Add(node);
            return node;
        }
    }

    /// <summary>
    /// A square plate of height h with a Team band 0.06 wider placed at three quarters of its
    /// height so the band shows around the edge. Example w 2.6, h 0.35: plate 2.6 by 0.35 centred
    /// at 0.175, band 2.66 wide at 0.2625.
    /// </summary>
    private static void Base(Builder b, float w, float h)
    {
        b.Box(b.Root, new Vector3(0, h * 0.5f, 0), new Vector3(w, h, w), b.MetalDark);
        b.Box(b.Root, new Vector3(0, h * 0.75f, 0), new Vector3(w + 0.06f, 0.09f, w + 0.06f), b.Team);
    }

    private static void BuildTower(Builder b, UnitDef def, float w)
    {
        var root = b.Root;
        // Three ids get custom shapes; every other tower gets the generic stacked block in the
        // default branch.
        switch (def.Id)
        {
            case "aegis_vane":
                Base(b, w * 0.8f, 0.3f);
                b.Mesh(root, new CylinderMesh { TopRadius = 0.3f, BottomRadius = 0.45f, Height = 2.4f }, new Vector3(0, 1.4f, 0.2f), b.MetalMid);
                // A translucent glow panel (alpha 0.55) across the front at z = -0.45w, framed top
                // and bottom by the two light bars that follow.
                b.Box(root, new Vector3(0, 1.3f, -w * 0.45f), new Vector3(w * 0.95f, 2f, 0.12f), b.Glow(1.8f, 0.55f));
                b.Box(root, new Vector3(0, 2.35f, -w * 0.45f), new Vector3(w, 0.15f, 0.3f), b.MetalLight);
                b.Box(root, new Vector3(0, 0.3f, -w * 0.45f), new Vector3(w, 0.15f, 0.3f), b.MetalLight);
                var glyph = b.Spin(root, new Vector3(0, 1.9f, 0.6f), 2.5f);
                b.Box(glyph, Vector3.Zero, new Vector3(1.2f, 0.06f, 0.18f), b.MetalLight);
                b.Box(glyph, Vector3.Zero, new Vector3(0.18f, 0.06f, 1.2f), b.MetalLight);
                break;
            case "tideglass_ward":
                Base(b, w, 0.3f);
                b.Box(root, new Vector3(0, 1.2f, 0), new Vector3(w * 0.9f, 1.8f, w * 0.9f), b.Glow(0.9f, 0.55f));
                b.Mesh(root, new CylinderMesh { TopRadius = 0.45f, BottomRadius = 0.45f, Height = 1.9f }, new Vector3(0, 1.2f, 0), b.MetalMid);
                b.Box(root, new Vector3(0, 2.2f, 0), new Vector3(w * 0.95f, 0.18f, w * 0.95f), b.MetalLight);
                break;
            case "ironroot_bastion":
                b.Box(root, new Vector3(0, 0.6f, 0), new Vector3(w + 0.2f, 1.2f, w + 0.2f), b.MetalDark);
                b.Box(root, new Vector3(0, 1.35f, 0), new Vector3(w * 0.85f, 0.5f, w * 0.85f), b.MetalMid);
                b.Box(root, new Vector3(0, 1.7f, 0), new Vector3(w * 0.6f, 0.25f, w * 0.6f), b.MetalDark);
                b.Box(root, new Vector3(0, 1f, 0), new Vector3(w + 0.26f, 0.1f, w + 0.26f), b.Team);
                b.Box(root, new Vector3(0, 1.62f, 0), new Vector3(w * 0.87f, 0.06f, w * 0.87f), b.Glow(1.2f));
                break;
            default:
                b.Box(root, new Vector3(0, 0.95f, 0), new Vector3(w * 0.92f, 1.9f, w * 0.92f), b.MetalMid);
                // Three dark bands at heights 0.45, 1.0 and 1.55 around the block's 1.9-tall body.
                for (var level = 0; level < 3; level++)
                    b.Box(root, new Vector3(0, 0.45f + level * 0.55f, 0), new Vector3(w * 0.96f, 0.14f, w * 0.96f), b.MetalDark);
                b.Box(root, new Vector3(0, 1.95f, 0), new Vector3(w * 0.7f, 0.12f, w * 0.7f), b.Team);
                break;
        }
    }

    /// <summary>
    /// The checks run in a fixed order and each returns: launcher mode wins regardless of geometry,
    /// then Cross, Fan and Line geometry, and anything left gets the rotating turret at the end.
    /// </summary>
    private static void BuildWeapon(Builder b, UnitDef def, WeaponDef wd, float w)
    {
        var root = b.Root;
        Base(b, w, 0.4f);

        if (wd.Mode == WeaponMode.Launcher)                                  // launch rail + loader block + glow
        {
            // The rail is pitched up 14 degrees for ashdrop_rack and 6 for every other launcher.
            b.Box(root, new Vector3(0, 0.75f, -0.25f), new Vector3(0.55f, 0.14f, 2.3f), b.MetalLight).RotationDegrees = new Vector3(def.Id == "ashdrop_rack" ? 14 : 6, 0, 0);
            b.Box(root, new Vector3(0, 0.6f, 0.7f), new Vector3(1.6f, 0.6f, 0.9f), b.MetalMid);
            b.Sphere(root, new Vector3(0, 1f, 0.7f), 0.3f, b.Glow(2.2f));
            if (def.Id == "stormray_dock")
            {
                var spin = b.Spin(root, new Vector3(0, 1.4f, -0.3f), 1.2f);
                b.Mesh(spin, new TorusMesh { InnerRadius = 0.85f, OuterRadius = 0.95f }, Vector3.Zero, b.Glow(1.6f)).RotationDegrees = new Vector3(90, 0, 0);
            }
            return;
        }

        if (wd.Geometry == Geometry.Cross)                                  // cross beams with end caps + small turret
        {
            b.Box(root, new Vector3(0, 0.6f, 0), new Vector3(0.6f, 0.3f, w + 0.3f), b.MetalMid);
            b.Box(root, new Vector3(0, 0.6f, 0), new Vector3(w + 0.3f, 0.3f, 0.6f), b.MetalMid);
            for (var i = 0; i < 4; i++)
            {
                var cap = b.Box(root, Vector3.Zero, new Vector3(0.45f, 0.45f, 0.3f), b.MetalLight);
                // Same quarter-turn placement as the core buttresses: each cap sits at the end of
                // a beam, (w+0.3)/2 from the centre.
                cap.Position = new Vector3(0, 0.6f, 0) + Quat(i) * new Vector3(0, 0, -(w + 0.3f) * 0.5f);
                cap.Rotation = new Vector3(0, i * Mathf.Pi / 2f, 0);
            }
            var head = b.Turret(root, new Vector3(0, 0.85f, 0));
            b.Box(head, new Vector3(0, 0, -0.2f), new Vector3(0.5f, 0.3f, 0.9f), b.MetalLight);
            b.Sphere(head, new Vector3(0, 0.1f, 0.2f), 0.18f, b.Glow(2f));
            return;
        }

        if (wd.Geometry == Geometry.Fan)                                    // one barrel per fan angle
        {
            b.Box(root, new Vector3(0, 0.75f, 0.3f), new Vector3(1.8f, 0.7f, 1.2f), b.MetalDark);
            b.Sphere(root, new Vector3(0, 1.1f, 0.4f), 0.35f, b.Glow(3f));
            // Barrels hang from plain pivots, not Spin or Turret nodes, so they stay fixed. The
            // angle is negated, so a positive fan angle swings the barrel from -Z toward +X; an
            // empty FanAngles list gives a body with no barrels.
            foreach (var angle in wd.FanAngles)
            {
                var barrelPivot = new Node3D { Position = new Vector3(0, 0.8f, -0.1f), Rotation = new Vector3(0, -Mathf.DegToRad((float)angle), 0) };
                root.AddChild(barrelPivot);
                b.Box(barrelPivot, new Vector3(0, 0, -0.75f), new Vector3(0.2f, 0.2f, 1.3f), b.MetalLight);
            }
            return;
        }

        if (wd.Geometry == Geometry.Line)                                   // fixed barrel, length scaled by range
        {
            // Range is scaled by 0.32 and clamped: range 6 gives 1.92, range 3 gives 0.96 raised
            // to 1.4, range 12 gives 3.84 capped at 3.4.
            var length = Mathf.Clamp((float)wd.Range * 0.32f, 1.4f, 3.4f);
            b.Box(root, new Vector3(0, 0.85f, 0.45f), new Vector3(1.5f, 0.8f, 1.3f), b.MetalMid);
            switch (def.Id)
            {
                case "shockbore":
                    // Rotating the cylinder 90 degrees on X lays its axis along Z; centring it at
                    // -0.4 length makes it extend mostly forward along -Z. The three glow rings
                    // that follow sit at z -0.2, -0.65 and -1.1.
                    b.Mesh(root, new CylinderMesh { TopRadius = 0.4f, BottomRadius = 0.5f, Height = length }, new Vector3(0, 0.95f, -length * 0.4f), b.MetalLight).RotationDegrees = new Vector3(90, 0, 0);
                    for (var i = 0; i < 3; i++)
                        b.Mesh(root, new TorusMesh { InnerRadius = 0.5f, OuterRadius = 0.62f }, new Vector3(0, 0.95f, -0.2f - i * 0.45f), b.Glow(1.6f)).RotationDegrees = new Vector3(90, 0, 0);
                    break;
                case "crossfault":
                    // Centred at -0.45 length, the barrel runs from -0.95 to +0.05 of its length
                    // along Z, almost entirely forward.
                    b.Box(root, new Vector3(0, 0.95f, -length * 0.45f), new Vector3(0.75f, 0.45f, length), b.MetalLight);
                    b.Box(root, new Vector3(-0.85f, 0.85f, -0.2f), new Vector3(0.35f, 0.6f, 0.9f), b.Glow(1.5f));
                    b.Box(root, new Vector3(0.85f, 0.85f, -0.2f), new Vector3(0.35f, 0.6f, 0.9f), b.Glow(1.5f));
                    break;
                default:
                    b.Box(root, new Vector3(0, 1f, -length * 0.45f), new Vector3(0.3f, 0.3f, length), b.MetalLight);
                    b.Box(root, new Vector3(0, 1f, 0.45f), new Vector3(0.8f, 0.5f, 0.6f), b.Glow(2.2f));
                    break;
            }
            return;
        }

        // Only this fallback and the Cross branch set Model.Turret, so launcher, fan and line
        // weapons have no aiming pivot.
        var turret = b.Turret(root, new Vector3(0, 0.4f, 0));
        if (def.Id == "tidewatch_array")
        {
            b.Mesh(turret, new TorusMesh { InnerRadius = 0.85f, OuterRadius = 1.15f }, new Vector3(0, 0.45f, 0), b.Glow(1.6f, 0.8f));
            b.Sphere(turret, new Vector3(0, 0.55f, 0), 0.38f, b.MetalLight);
            b.Box(turret, new Vector3(0, 0.6f, -0.6f), new Vector3(0.18f, 0.18f, 0.9f), b.MetalLight);
            return;
        }
        if (def.Id == "gale_repeater")
        {
            b.Mesh(turret, new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.65f, Height = 0.5f }, new Vector3(0, 0.25f, 0), b.MetalMid);
            b.Box(turret, new Vector3(0, 0.55f, -0.6f), new Vector3(0.16f, 0.16f, 1.2f), b.MetalLight);
            // s takes -1 then 1, mirroring the side barrels on X and yawing each by ±0.5 rad.
            foreach (var s in new[] { -1, 1 })
                b.Box(turret, new Vector3(s * 0.55f, 0.6f, -0.35f), new Vector3(0.12f, 0.25f, 1f), b.MetalLight).Rotation = new Vector3(0, s * 0.5f, 0);
            b.Sphere(turret, new Vector3(0, 0.6f, 0.15f), 0.2f, b.Glow(2.5f));
            return;
        }
        // default: dome turret with twin barrels
        b.Mesh(turret, new SphereMesh { Radius = 0.6f, Height = 0.6f, IsHemisphere = true }, Vector3.Zero, b.MetalMid);
        b.Box(turret, new Vector3(0.12f, 0.3f, -0.6f), new Vector3(0.1f, 0.1f, 0.8f), b.MetalLight);
        b.Box(turret, new Vector3(-0.12f, 0.3f, -0.6f), new Vector3(0.1f, 0.1f, 0.8f), b.MetalLight);
        b.Sphere(turret, new Vector3(0, 0.55f, 0.15f), 0.13f, b.Glow(2.5f));
    }

    /// <summary>
    /// Returns a rotation of quarterTurns × 90 degrees about the up axis; fractional inputs are
    /// allowed, e.g. 4/3 gives 120 degrees.
    /// </summary>
    private static Quaternion Quat(float quarterTurns) => new(Vector3.Up, quarterTurns * Mathf.Pi / 2f);

    /// <summary>
    /// Builds a fresh, unshared material each call, so callers may change emission or name on the
    /// result without affecting others.
    /// </summary>
    internal static StandardMaterial3D Mat(Color c, float roughness, float metallic)
    {
        var m = new StandardMaterial3D();
        m.AlbedoColor = c;
        m.Roughness = roughness;
        m.Metallic = metallic;
        return m;
    }
}
