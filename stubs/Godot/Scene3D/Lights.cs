// Stand-in for the Godot engine API (not the engine): the visual 3D nodes, lights and environment the Seldera client
// builds. They keep what they are given; nothing is rendered.
namespace Godot;

public partial class VisualInstance3D : Node3D
{
    /// <summary>The bounds of the vertices the mesh keeps (primitive meshes keep none).</summary>
    public Aabb GetAabb() => this is MeshInstance3D { Mesh: not null } mi ? mi.Mesh.Bounds() : default;
}

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting { Off = 0, On = 1 }

    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
    public float Transparency { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    private readonly System.Collections.Generic.Dictionary<int, Material> _overrides = new();

    public Mesh Mesh { get; set; }

    /// <summary>
    /// Any surface index is kept, where Godot logs an error for a surface the mesh does not have.
    /// </summary>
    public void SetSurfaceOverrideMaterial(int surface, Material material) => _overrides[surface] = material;
}

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new(1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public partial class DirectionalLight3D : Light3D
{
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
}

public partial class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}

public partial class Environment : Resource
{
    public enum BGMode { Color = 1 }
    public enum AmbientSource { Color = 2 }
    public enum ToneMapper { Filmic = 2 }
    public enum GlowBlendModeEnum { Additive = 0, Softlight = 2 }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new(0, 0, 0);
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = new(0, 0, 0);
    public float AmbientLightEnergy { get; set; } = 1f;
    public ToneMapper TonemapMode { get; set; }
    public bool SsaoEnabled { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public float GlowHdrThreshold { get; set; } = 1f;
    public GlowBlendModeEnum GlowBlendMode { get; set; } = GlowBlendModeEnum.Softlight;
}
