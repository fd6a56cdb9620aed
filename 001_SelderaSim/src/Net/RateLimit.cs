/*
 * Accepts at most Burst calls to Allow within any WindowSeconds span by queuing the times of
 * accepted calls. Rejected calls are not recorded.
 */
using System.Collections.Generic;

namespace Seldera.Sim.Net;

/// Sliding-window limiter; each instance is a bucket (a class of work).
public sealed class RateLimit
{
    public int Burst { get; }
    public double WindowSeconds { get; }
    private readonly Queue<double> _times = new Queue<double>();

    public RateLimit(int burst, double windowSeconds)
    {
        Burst = burst;
        WindowSeconds = windowSeconds;
    }

    public bool Allow(double now)
    {
        while (_times.Count > 0 && now - _times.Peek() >= WindowSeconds) _times.Dequeue();
        // Take Burst 3 and a 1s window: calls at 0, 0.2 and 0.5 pass, a call at 0.9 fails, and a
        // call at 1.0 passes because the entry at 0 has aged out.
        if (_times.Count >= Burst) return false;
        _times.Enqueue(now);
        return true;
    }
}
