/*
 * Deterministic randomness: instances advance a 64-bit state on each draw, and the static Hash
 * helpers give repeatable values from up to four keys.
 */
using System;

namespace Seldera.Sim;

/// <summary>
/// SplitMix64 generator with 8 bytes of state. <c>Clone()</c> copies the state.
/// </summary>
public sealed class Rng
{
    private ulong _state;
    public Rng(ulong seed) => _state = seed;

    public Rng Clone() => new(_state);

    public ulong NextULong()
    {
        // The state advances by a fixed increment before mixing, so each call yields a new value.
        ulong z = _state += 0x9E3779B97f4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// The top 53 bits, scaled by 2^-53, give a double in [0, 1).
    /// </summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));
    public double Range(double min, double max) => min + (max - min) * NextDouble();
    /// <summary>
    /// Half-open: Range(2, 5) gives 2 + n % 3, so 2, 3 or 4; max &lt;= min returns min.
    /// </summary>
    public int Range(int min, int max) => max <= min ? min : min + (int)(NextULong() % (ulong)(max - min));

    /// <summary>Stateless hash: same (seed, keys) always yields the same value.</summary>
    public static ulong Hash(ulong a, ulong b = 0, ulong c = 0, ulong d = 0)
    {
        var r = new Rng(a * 0x9E3779B97f4A7C15UL ^ b * 14029467366897019727UL ^ c * 0x165667B19E3779F9UL ^ d * 0x27D4EB2F165667C5UL);
        r.NextULong();
        return r.NextULong();
    }

    public static double Hash01(ulong a, ulong b = 0, ulong c = 0, ulong d = 0) => (Hash(a, b, c, d) >> 11) * (1.0 / (1UL << 53));
}
