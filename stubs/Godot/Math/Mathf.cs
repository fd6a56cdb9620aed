// Stand-in for the Godot engine API (not the engine): the Mathf functions the Seldera client calls, with Godot's semantics.
using System;

namespace Godot;

/// <summary>
/// Only float overloads of these functions exist here. Godot's Mathf also has double overloads and
/// many more functions.
/// </summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;
    public const float Epsilon = 1e-06f;

    public static float Abs(float s) => MathF.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float Exp(float s) => MathF.Exp(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static int Sign(float s) => s < 0 ? -1 : s > 0 ? 1 : 0;
    public static float Sin(float s) => MathF.Sin(s);
    public static float Tan(float s) => MathF.Tan(s);

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Math.Max(Epsilon * Math.Abs(a), Epsilon);
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;

    public static float MoveToward(float from, float to, float delta) =>
        Math.Abs(to - from) <= delta ? to : from + Sign(to - from) * delta;

    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        if (IsZeroApprox(range)) return min;
        float result = value - range * MathF.Floor((value - min) / range);
        return IsEqualApprox(result, max) ? min : result;
    }
}
