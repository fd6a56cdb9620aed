// Stand-in for the Godot engine API (not the engine): Color and Colors, the members the Seldera client calls.
using System;
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }

    /// <summary>An HTML colour code: "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa", the '#' optional.</summary>
    public Color(string code)
    {
        if (!TryHtml(code, out this)) throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
    }

    public static Color FromString(string str, Color @default) => TryHtml(str, out var c) ? c : @default;

    public readonly Color Lightened(float amount) =>
        new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public readonly Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    public readonly Color Lerp(Color to, float weight) =>
        new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");

    private static bool TryHtml(string code, out Color color)
    {
        color = default;
        if (string.IsNullOrEmpty(code)) return false;
        var hex = code.StartsWith('#') ? code[1..] : code;
        if (hex.Length is not (3 or 4 or 6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, null, out _)) return false;
        bool shortForm = hex.Length <= 4;
        float Part(int i)
        {
            int v = shortForm ? Convert.ToInt32(new string(hex[i], 2), 16) : Convert.ToInt32(hex.Substring(i * 2, 2), 16);
            return v / 255f;
        }
        bool alpha = hex.Length is 4 or 8;
        color = new Color(Part(0), Part(1), Part(2), alpha ? Part(3) : 1f);
        return true;
    }
}

/// <summary>
/// Only two named colours exist in this stub. Godot's Colors defines the full set of named colours.
/// </summary>
public static class Colors
{
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1, 1);
}
