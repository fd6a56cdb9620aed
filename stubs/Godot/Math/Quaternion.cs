// Stand-in for the Godot engine API (not the engine): Quaternion, the members the Seldera client calls.
using System;

namespace Godot;

public struct Quaternion
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    internal Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>Rotation of <paramref name="angle"/> radians about the normalized <paramref name="axis"/>.</summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle * 0.5f);
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
    }

    /// <summary>The shortest arc that carries <paramref name="arcFrom"/> onto <paramref name="arcTo"/> (both normalized).</summary>
    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        var c = arcFrom.Cross(arcTo);
        float d = arcFrom.Dot(arcTo);
        if (d < -1f + Mathf.Epsilon) { X = 0; Y = 1; Z = 0; W = 0; return; }
        float s = MathF.Sqrt((1f + d) * 2f), rs = 1f / s;
        X = c.X * rs; Y = c.Y * rs; Z = c.Z * rs; W = s * 0.5f;
    }

    /// <summary>From YXZ Euler angles, as Godot's Quaternion.FromEuler.</summary>
    internal static Quaternion FromEuler(Vector3 e)
    {
        float c1 = MathF.Cos(e.Y * 0.5f), s1 = MathF.Sin(e.Y * 0.5f);
        float c2 = MathF.Cos(e.X * 0.5f), s2 = MathF.Sin(e.X * 0.5f);
        float c3 = MathF.Cos(e.Z * 0.5f), s3 = MathF.Sin(e.Z * 0.5f);
        return new Quaternion(s1 * c2 * s3 + c1 * s2 * c3, s1 * c2 * c3 - c1 * s2 * s3,
            -s1 * s2 * c3 + c1 * c2 * s3, s1 * s2 * s3 + c1 * c2 * c3);
    }

    public static Vector3 operator *(Quaternion quaternion, Vector3 vector)
    {
        var u = new Vector3(quaternion.X, quaternion.Y, quaternion.Z);
        var uv = u.Cross(vector);
        return vector + (uv * quaternion.W + u.Cross(uv)) * 2f;
    }
}
