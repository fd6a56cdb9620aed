// Stand-in for the Godot engine API (not the engine): Basis (a 3x3 matrix stored by rows, columns are the X/Y/Z axes),
// the members the Seldera client calls plus the internal helpers Node3D and Camera3D use. Euler angles use Godot's YXZ order.
using System;

namespace Godot;

public struct Basis
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    internal static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    public Vector3 X { readonly get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
    public Vector3 Y { readonly get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
    public Vector3 Z { readonly get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }

    public readonly Vector3 Scale =>
        new Vector3(X.Length(), Y.Length(), Z.Length()) * Mathf.Sign(Row0.Dot(Row1.Cross(Row2)));

    /// <summary>Columns are the axes.</summary>
    internal Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    /// <summary>Rotation of <paramref name="angle"/> radians about the normalized <paramref name="axis"/>.</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        Row0 = new Vector3(x * x + c * (1 - x * x), x * y * t - z * s, x * z * t + y * s);
        Row1 = new Vector3(x * y * t + z * s, y * y + c * (1 - y * y), y * z * t - x * s);
        Row2 = new Vector3(x * z * t - y * s, y * z * t + x * s, z * z + c * (1 - z * z));
    }

    internal Basis(Quaternion q)
    {
        float s = 2f / (q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
        float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
        float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        Row0 = new Vector3(1f - (yy + zz), xy - wz, xz + wy);
        Row1 = new Vector3(xy + wz, 1f - (xx + zz), yz - wx);
        Row2 = new Vector3(xz - wy, yz + wx, 1f - (xx + yy));
    }

    /// <summary>A basis whose -Z (or +Z with <paramref name="useModelFront"/>) points along <paramref name="target"/>.</summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var column2 = target.Normalized();
        if (!useModelFront) column2 *= -1f;
        var column0 = (up ?? Vector3.Up).Cross(column2).Normalized();
        return new Basis(column0, column2.Cross(column0), column2);
    }

    /// <summary>Scales in the parent's space, as Godot does: row i is multiplied by scale[i].</summary>
    public readonly Basis Scaled(Vector3 scale)
    {
        var b = this;
        b.Row0 *= scale.X;
        b.Row1 *= scale.Y;
        b.Row2 *= scale.Z;
        return b;
    }

    internal static Basis FromEuler(Vector3 e) =>
        new Basis(new Vector3(0, 1, 0), e.Y) * new Basis(new Vector3(1, 0, 0), e.X) * new Basis(new Vector3(0, 0, 1), e.Z);

    internal readonly Basis ScaledLocal(Vector3 scale) => new(X * scale.X, Y * scale.Y, Z * scale.Z);

    internal readonly Basis Orthonormalized() => new(X.Normalized(), Y.Normalized(), Z.Normalized());

    internal readonly Basis Transposed() => new(Row0, Row1, Row2);

    /// <summary>YXZ Euler angles of a rotation basis, as Godot's get_euler(EULER_ORDER_YXZ).</summary>
    internal readonly Vector3 GetEuler()
    {
        float m12 = Row1.Z;
        if (m12 >= 1 - Mathf.Epsilon) return new Vector3(-Mathf.Pi * 0.5f, -MathF.Atan2(Row0.Y, Row0.X), 0);
        if (m12 <= -(1 - Mathf.Epsilon)) return new Vector3(Mathf.Pi * 0.5f, MathF.Atan2(Row0.Y, Row0.X), 0);
        if (Row1.X == 0 && Row0.Y == 0 && Row0.Z == 0 && Row2.X == 0 && Row0.X == 1)
            return new Vector3(MathF.Atan2(-m12, Row1.Y), 0, 0);
        return new Vector3(MathF.Asin(-m12), MathF.Atan2(Row0.Z, Row2.Z), MathF.Atan2(Row1.X, Row1.Y));
    }

    public static Vector3 operator *(Basis basis, Vector3 vector) =>
        new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);
}
