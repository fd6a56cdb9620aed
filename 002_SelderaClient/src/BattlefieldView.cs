/*
 * Builds the 3D battlefield scene: _Ready adds a world environment with a colour background,
 * colour ambient light, filmic tonemapping and additive glow, a shadow-casting key light and a
 * weaker unshadowed fill light, then the ownership, entity and overlay layers and the camera rig.
 * BuildFor must run after _Ready, because it uses those layers. It is called per session to swap
 * in that session's terrain, reinitialise the layers and frame the camera on the local player's
 * core.
 */
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>The 3D battlefield: terrain, lighting + a restrained environment (faint glow on emissive bits),
/// and the entity/overlay layers.</summary>
public partial class BattlefieldView : Node3D
{
    public CameraRig Rig { get; private set; }
    public EntityLayer Entities { get; private set; }
    public OverlayRenderer Overlay { get; private set; }
    public IslandOwnershipLayer Ownership { get; private set; }
    /// <summary>
    /// Holds the current terrain node so BuildFor can free it on the next build; it is null until
    /// the first build.
    /// </summary>
    private Node3D _terrain;

    public override void _Ready()
    {
        Godot.Environment env = new()
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color("05080c"),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color("8fa3b8"),
            AmbientLightEnergy = 0.55f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
            GlowEnabled = true,
            GlowIntensity = 0.9f,
            GlowBloom = 0.08f,
            GlowHdrThreshold = 0.9f,
            GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Additive,
            SsaoEnabled = false,
        };
        AddChild(new WorldEnvironment { Environment = env });

        DirectionalLight3D sun = new()
        {
            LightColor = new Color("fff1dc"),
            LightEnergy = 1.15f,
            ShadowEnabled = true,
            DirectionalShadowMaxDistance = 180f,
            RotationDegrees = new Vector3(-55f, -35f, 0f),
        };
        AddChild(sun);
        AddChild(new DirectionalLight3D
        {
            LightColor = new Color("6f8fb5"),
            LightEnergy = 0.25f,
            RotationDegrees = new Vector3(-40f, 150f, 0f),
        });

        Ownership = new IslandOwnershipLayer { Name = "IslandOwnership" };
        AddChild(Ownership);
        Entities = new EntityLayer { Name = "Entities" };
        AddChild(Entities);
        Overlay = new OverlayRenderer { Name = "Overlay" };
        AddChild(Overlay);

        Rig = new CameraRig { Name = "CameraRig" };
        AddChild(Rig);
    }

    /// <summary>
    /// Safe to call again for a new session, since it frees the previous terrain and clears
    /// entities before building.
    /// </summary>
    public void BuildFor(GameSession session)
    {
        // QueueFree defers deletion, so the old and new terrain nodes both sit in the tree until
        // the frame ends.
        _terrain?.QueueFree();
        Entities.Clear();
        MapGrid map = session.World.Map;
        _terrain = TerrainBuilder.Build(map);
        AddChild(_terrain);
        Entities.Init(session);
        Ownership.Init(session);
        Rig.Setup(map.Width, map.Height);
        // The camera only recentres when the local player's core structure is found, aiming 14
        // units along X from its centre; the distance below is applied either way.
        if (session.World.GetStructure(session.LocalPlayer.CoreId) is { } core)
            Rig.CenterOn(new Vector2((float)core.Center.X + 14f, (float)core.Center.Y));
        Rig.SetDistance(70f);
    }
}
