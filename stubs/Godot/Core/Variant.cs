// Stand-in for the Godot engine API (not the engine): Variant, the value box of ConfigFile, meta,
// name-based calls, tweens and drag data.
using System;
using System.Globalization;
using System.Linq;

namespace Godot;

public readonly partial struct Variant : IDisposable
{
    public enum Type
    {
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4,
        Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid,
        Object, Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array,
        PackedFloat32Array, PackedFloat64Array, PackedStringArray, PackedVector2Array, PackedVector3Array,
        PackedColorArray, PackedVector4Array, Max,
    }

    private readonly object _obj;

    public Type VariantType { get; }
    public object Obj => _obj;

    private Variant(Type type, object obj) { VariantType = type; _obj = obj; }

    /// <summary>
    /// Dispose does nothing in this stub because the value lives in a managed field; Godot's
    /// Variant releases the engine-side value it holds.
    /// </summary>
    public void Dispose() { }

    // Boxes whatever a reflected member or a delegate returned.
    public static Variant From(object value) => value switch
    {
        null => default,
        Variant v => v,
        bool b => b,
        int i => i,
        long l => l,
        uint u => (long)u,
        ulong ul => (long)ul,
        float f => f,
        double d => d,
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        string s => s,
        StringName sn => sn,
        NodePath np => np,
        GodotObject o => o,
        Callable c => c,
        Vector2 v2 => v2,
        Vector2I v2i => v2i,
        Vector3 v3 => v3,
        Color c => c,
        Rect2 r => r,
        Collections.Array a => a,
        Collections.Dictionary d => d,
        byte[] a => a,
        int[] a => a,
        long[] a => a,
        float[] a => a,
        double[] a => a,
        string[] a => a,
        Vector2[] a => a,
        Vector3[] a => a,
        Color[] a => a,
        _ => throw new ArgumentException($"A {value.GetType().Name} can't be stored in a Variant."),
    };

    public static Variant From<[MustBeVariant] T>(in T from) => From((object)from);

    public static implicit operator Variant(bool from) => new(Type.Bool, from);
    public static implicit operator Variant(int from) => new(Type.Int, (long)from);
    public static implicit operator Variant(long from) => new(Type.Int, from);
    public static implicit operator Variant(float from) => new(Type.Float, (double)from);
    public static implicit operator Variant(double from) => new(Type.Float, from);
    public static implicit operator Variant(string from) => from == null ? default : new(Type.String, from);
    public static implicit operator Variant(StringName from) => from == null ? default : new(Type.StringName, from);
    public static implicit operator Variant(NodePath from) => from == null ? default : new(Type.NodePath, from);
    public static implicit operator Variant(GodotObject from) => from == null ? default : new(Type.Object, from);
    public static implicit operator Variant(Callable from) => new(Type.Callable, from);
    public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
    public static implicit operator Variant(Vector2I from) => new(Type.Vector2I, from);
    public static implicit operator Variant(Vector3 from) => new(Type.Vector3, from);
    public static implicit operator Variant(Color from) => new(Type.Color, from);
    public static implicit operator Variant(Rect2 from) => new(Type.Rect2, from);
    public static implicit operator Variant(Collections.Array from) => from == null ? default : new(Type.Array, from);
    public static implicit operator Variant(Collections.Dictionary from) => from == null ? default : new(Type.Dictionary, from);
    public static implicit operator Variant(byte[] from) => new(Type.PackedByteArray, from);
    public static implicit operator Variant(int[] from) => new(Type.PackedInt32Array, from);
    public static implicit operator Variant(long[] from) => new(Type.PackedInt64Array, from);
    public static implicit operator Variant(float[] from) => new(Type.PackedFloat32Array, from);
    public static implicit operator Variant(double[] from) => new(Type.PackedFloat64Array, from);
    public static implicit operator Variant(string[] from) => new(Type.PackedStringArray, from);
    public static implicit operator Variant(Vector2[] from) => new(Type.PackedVector2Array, from);
    public static implicit operator Variant(Vector3[] from) => new(Type.PackedVector3Array, from);
    public static implicit operator Variant(Color[] from) => new(Type.PackedColorArray, from);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator StringName(Variant from) => from.AsStringName();
    public static explicit operator NodePath(Variant from) => from.AsNodePath();
    public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Vector3(Variant from) => from.AsVector3();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator Vector3[](Variant from) => from.AsVector3Array();
    public static explicit operator string[](Variant from) => from.AsStringArray();
    public static explicit operator byte[](Variant from) => from.AsByteArray();

    // Numbers convert among themselves and from strings, like the engine's conversions.
    public bool AsBool() => _obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0 && s != "0" && !s.Equals("false", StringComparison.OrdinalIgnoreCase),
        null => false,
        _ => true,
    };

    /// <summary>
    /// A string that is not a whole number is parsed as a float, and anything else gives 0. Godot's
    /// String.to_int skips non-digit characters instead, so "x1y2z3" gives 0 in this stub but 123
    /// in Godot.
    /// </summary>
    public long AsInt64() => _obj switch
    {
        long l => l,
        double d => (long)d,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (long)ParseFloat(s),
        _ => 0,
    };

    public double AsDouble() => _obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => ParseFloat(s),
        _ => 0,
    };

    private static double ParseFloat(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    public int AsInt32() => (int)AsInt64();
    public float AsSingle() => (float)AsDouble();
    public string AsString() => ToString();
    public StringName AsStringName() => _obj as StringName ?? new StringName(AsString());
    public NodePath AsNodePath() => _obj as NodePath ?? new NodePath(AsString());
    public GodotObject AsGodotObject() => _obj as GodotObject;
    public Callable AsCallable() => _obj is Callable c ? c : default;
    public Vector2 AsVector2() => _obj switch { Vector2 v => v, Vector2I v => new Vector2(v.X, v.Y), _ => default };
    public Vector2I AsVector2I() => _obj switch { Vector2I v => v, Vector2 v => new Vector2I((int)v.X, (int)v.Y), _ => default };
    public Vector3 AsVector3() => _obj is Vector3 v ? v : default;
    public Color AsColor() => _obj is Color c ? c : default;
    public Rect2 AsRect2() => _obj is Rect2 r ? r : default;
    public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();
    public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public byte[] AsByteArray() => _obj as byte[] ?? System.Array.Empty<byte>();
    public int[] AsInt32Array() => _obj as int[] ?? System.Array.Empty<int>();
    public float[] AsFloat32Array() => _obj as float[] ?? System.Array.Empty<float>();
    public string[] AsStringArray() => _obj as string[] ?? (_obj as Collections.Array)?.Select(v => v.AsString()).ToArray() ?? System.Array.Empty<string>();
    public Vector2[] AsVector2Array() => _obj as Vector2[] ?? System.Array.Empty<Vector2>();
    public Vector3[] AsVector3Array() => _obj as Vector3[] ?? System.Array.Empty<Vector3>();
    public Color[] AsColorArray() => _obj as Color[] ?? System.Array.Empty<Color>();
    public T As<[MustBeVariant] T>() => (T)As(typeof(T));

    // Converts to a parameter, property or field type of a reflected member.
    internal object As(System.Type type)
    {
        if (type == typeof(Variant)) return this;
        if (type.IsByRef) type = type.GetElementType();
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null) return VariantType == Type.Nil ? null : As(underlying);
        if (type.IsEnum) return Enum.ToObject(type, AsInt64());
        if (type == typeof(bool)) return AsBool();
        if (type == typeof(int)) return AsInt32();
        if (type == typeof(long)) return AsInt64();
        if (type == typeof(uint)) return (uint)AsInt64();
        if (type == typeof(ulong)) return (ulong)AsInt64();
        if (type == typeof(float)) return AsSingle();
        if (type == typeof(double)) return AsDouble();
        if (type == typeof(string)) return AsString();
        if (type == typeof(StringName)) return AsStringName();
        if (type == typeof(NodePath)) return AsNodePath();
        if (type == typeof(Vector2)) return AsVector2();
        if (type == typeof(Vector2I)) return AsVector2I();
        if (_obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(_obj)) return _obj;
        throw new InvalidCastException($"A Variant of type {VariantType} can't be converted to {type.Name}.");
    }

    // Text as the engine prints it: floats keep a decimal point, nil is "<null>".
    public override string ToString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => FormatFloat(d),
        Collections.Array a => "[" + string.Join(", ", a.Select(v => v.ToString())) + "]",
        string[] a => "[" + string.Join(", ", a.Select(s => '"' + s + '"')) + "]",
        System.Array a => "[" + string.Join(", ", a.Cast<object>().Select(o => From(o).ToString())) + "]",
        _ => _obj.ToString(),
    };

    internal static string FormatFloat(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        // "R" keeps every digit needed to round-trip, so 0.1 + 0.2 prints as 0.30000000000000004
        // in this stub. Godot prints floats with fewer significant digits and shows 0.3.
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }
}

// Marks generic parameters that must be Variant-compatible, as the engine's analyzers do.
[AttributeUsage(AttributeTargets.GenericParameter)]
public sealed class MustBeVariantAttribute : Attribute { }
