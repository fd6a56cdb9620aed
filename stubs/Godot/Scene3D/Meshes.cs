// Stand-in for the Godot engine API (not the engine): the meshes, mesh builders and materials the Seldera client uses.
// Built meshes keep their vertex lists and materials; primitive meshes keep their settings; nothing is rendered.
using System.Collections.Generic;

namespace Godot;

public partial class Mesh : Resource
{
    public enum PrimitiveType { Triangles = 3 }

    public enum ArrayType { Vertex = 0, Normal = 1, Tangent = 2, Max = 13 }

    [System.Flags]
    public enum ArrayFormat : ulong { }

    internal readonly List<(PrimitiveType Primitive, Vector3[] Vertices, Material Material)> Surfaces = new();

    public virtual int GetSurfaceCount() => Surfaces.Count;
    /// <summary>
    /// An index past the surfaces throws here and in SurfaceSetMaterial, where Godot logs an error
    /// (and returns null from the getter).
    /// </summary>
    public virtual Material SurfaceGetMaterial(int surfIdx) => Surfaces[surfIdx].Material;
    public virtual void SurfaceSetMaterial(int surfIdx, Material material) => Surfaces[surfIdx] = Surfaces[surfIdx] with { Material = material };

    internal Aabb Bounds()
    {
        Vector3? min = null, max = null;
        foreach (var s in Surfaces)
            foreach (var v in s.Vertices)
            {
                min = min is { } a ? new Vector3(Mathf.Min(a.X, v.X), Mathf.Min(a.Y, v.Y), Mathf.Min(a.Z, v.Z)) : v;
                max = max is { } b ? new Vector3(Mathf.Max(b.X, v.X), Mathf.Max(b.Y, v.Y), Mathf.Max(b.Z, v.Z)) : v;
            }
        return min is { } lo ? new Aabb(lo, max.Value - lo) : default;
    }
}

public partial class ArrayMesh : Mesh
{
    /// <summary>
    /// Only the vertex list is kept, so normals, indices, blend shapes, LODs and flags are dropped
    /// and the surface has no material; a missing vertex array gives an empty surface, where Godot
    /// refuses it with an error.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays,
        Collections.Array<Collections.Array> blendShapes = null, Collections.Dictionary lods = null, ArrayFormat flags = 0) =>
        Surfaces.Add((primitive, arrays[(int)ArrayType.Vertex].AsVector3Array() ?? [], null));
}

public partial class ImmediateMesh : Mesh
{
    private List<Vector3> _building;
    private (PrimitiveType, Material) _begun;

    public void ClearSurfaces() => Surfaces.Clear();

    public void SurfaceBegin(PrimitiveType primitive, Material material = null)
    {
        _building = new();
        _begun = (primitive, material);
    }

    /// <summary>
    /// The colour is dropped, where Godot gives it to the vertices added after it.
    /// </summary>
    public void SurfaceSetColor(Color color) { }
    /// <summary>
    /// Called before SurfaceBegin, this throws NullReferenceException, where Godot logs an error
    /// and adds nothing.
    /// </summary>
    public void SurfaceAddVertex(Vector3 vertex) => _building.Add(vertex);

    public void SurfaceEnd()
    {
        Surfaces.Add((_begun.Item1, _building.ToArray(), _begun.Item2));
        _building = null;
    }
}

/// <summary>Keeps the vertices added between Begin and Commit; colours and normals are dropped.</summary>
public partial class SurfaceTool : RefCounted
{
    private readonly List<Vector3> _vertices = new();
    private Mesh.PrimitiveType _primitive;

    public void Begin(Mesh.PrimitiveType primitive) { _primitive = primitive; _vertices.Clear(); }
    public void SetColor(Color color) { }
    public void SetNormal(Vector3 normal) { }
    public void AddVertex(Vector3 vertex) => _vertices.Add(vertex);

    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        mesh.Surfaces.Add((_primitive, _vertices.ToArray(), null));
        return mesh;
    }
}

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }

    public override int GetSurfaceCount() => 1;
    /// <summary>
    /// Any surface index gives the one material, where Godot logs an error and returns null for an
    /// index other than 0.
    /// </summary>
    public override Material SurfaceGetMaterial(int surfIdx) => Material;
    public override void SurfaceSetMaterial(int surfIdx, Material material) => Material = material;

    /// <summary>Godot's surface arrays, with empty vertex and normal lists: the shape is not generated.</summary>
    public Collections.Array GetMeshArrays()
    {
        var arrays = new Collections.Array();
        for (var i = 0; i < (int)ArrayType.Max; i++) arrays.Add(default);
        arrays[(int)ArrayType.Vertex] = System.Array.Empty<Vector3>();
        arrays[(int)ArrayType.Normal] = System.Array.Empty<Vector3>();
        return arrays;
    }
}

public partial class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);
}

public partial class PrismMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = new(1, 1, 1);
}

public partial class PlaneMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = new(2, 2);
}

public partial class CapsuleMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 8;
}

public partial class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
}

public partial class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    public bool IsHemisphere { get; set; }
}

public partial class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;
}

public partial class Material : Resource
{
    public int RenderPriority { get; set; }
}

public partial class BaseMaterial3D : Material
{
    public enum ShadingModeEnum { Unshaded = 0, PerPixel = 1 }
    public enum TransparencyEnum { Disabled = 0, Alpha = 1 }
    public enum BlendModeEnum { Mix = 0, Add = 1 }
    public enum CullModeEnum { Back = 0, Disabled = 2 }

    public Color AlbedoColor { get; set; } = new(1, 1, 1);
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1f;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0);
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public bool NoDepthTest { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D
{
}

public partial class Shader : Resource
{
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param.ToString()] = value;
}

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0 }

    /// <summary>A stand-in scene holds no nodes: it instantiates an empty root of the asked type when it can.</summary>
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class =>
        System.Activator.CreateInstance(typeof(T)) as T;
}
