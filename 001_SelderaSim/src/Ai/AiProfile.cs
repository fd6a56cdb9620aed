using System.Diagnostics;

namespace Seldera.Sim.Ai;

/// <summary>Wall-clock time and heap allocations by phase, for seeing where the AI spends ticks. Off by default; the switch is static so a
/// tight loop checks one bool and pays nothing else. Each thread keeps its own totals.</summary>
public static class AiProfile {
    public static bool Enabled;

    /// <summary>
    /// default(Scope) has a null phase and does nothing on Dispose, so a Phase call while disabled
    /// allocates and records nothing.
    /// </summary>
    public readonly struct Scope : IDisposable {
        private readonly string? _phase;
        private readonly long _start;
        private readonly long _bytes;

        public Scope(string phase) {
            _phase = phase;
            // The value is in Stopwatch ticks. Dispose and Snapshot turn it into milliseconds:
            // 20,000 ticks at a Frequency of 10,000,000 is 2 ms.
            _start = Stopwatch.GetTimestamp();
            // This counter is per thread, so a Scope must be disposed on the thread that made it,
            // or the byte count mixes two threads' counters.
            _bytes = GC.GetAllocatedBytesForCurrentThread();
        }

        public void Dispose() {
            if (_phase is null)
                return;
            var totals = Local.Value.ByPhase;
            long elapsed = Stopwatch.GetTimestamp() - _start;
            (long ticks, long count) = totals.GetValueOrDefault(_phase);
            totals[_phase] = (ticks + elapsed, count + 1);
            var bytes = Local.Value.Bytes;
            // Nested scopes add their time and bytes to every enclosing phase as well.
            bytes[_phase] = bytes.GetValueOrDefault(_phase) + GC.GetAllocatedBytesForCurrentThread() - _bytes;
            if (_phase == "decision")
                Local.Value.Decisions.Add(elapsed * 1000.0 / Stopwatch.Frequency);
        }
    }

    public static Scope Phase(string phase) => Enabled ? new(phase) : default;

    /// <summary>
    /// Counts share ByPhase with the timed phases, so a count named like a phase adds to that
    /// phase's count.
    /// </summary>
    public static void Count(string name, long n) {
        if (!Enabled)
            return;
        var totals = Local.Value.ByPhase;
        (long ticks, long count) = totals.GetValueOrDefault(name);
        totals[name] = (ticks, count + n);
    }

    /// <summary>Records why a candidate was dropped, so the report shows where the pipeline loses moves.</summary>
    public static bool Fail(string why) {
        Count("fail." + why, 1);
        return false;
    }

    public static Dictionary<string, long> AllocatedBytes() {
        var all = new Dictionary<string, long>();
        foreach (var local in Local.Values)
            foreach ((string name, long bytes) in local.Bytes)
                all[name] = all.GetValueOrDefault(name) + bytes;
        return all;
    }

    public static List<double> DecisionTimes() => [.. Local.Values.SelectMany(t => t.Decisions)];

    /// <summary>Per-phase milliseconds and counts, summed over every thread that recorded any.</summary>
    public static Dictionary<string, (double Milliseconds, long Count)> Snapshot() {
        var all = new Dictionary<string, (double, long)>();
        foreach (var local in Local.Values)
            foreach ((string phase, (long ticks, long count)) in local.ByPhase) {
                (double ms, long c) = all.GetValueOrDefault(phase);
                all[phase] = (ms + ticks * 1000.0 / Stopwatch.Frequency, c + count);
            }
        return all;
    }

    private sealed class Totals {
        public readonly Dictionary<string, (long Ticks, long Count)> ByPhase = [];
        public readonly Dictionary<string, long> Bytes = [];
        public readonly List<double> Decisions = [];
    }

    /// <summary>
    /// trackAllValues lets Values walk every thread's totals for the summaries.
    /// </summary>
    private static readonly ThreadLocal<Totals> Local = new(() => new(), true);
}
