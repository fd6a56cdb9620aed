using Seldera.Sim;

namespace Seldera.Sim.Ai;

// One short match at startup, off the main thread, so the AI's hot paths are already compiled by the time a player asks for an analysis.
// Two seats of the most thorough profile play for three minutes with half-second decisions.
// Only the first call runs the match; later calls return at once.
public static class AiWarmup {
    public const double Minutes = 3.0;
    public static bool Started => System.Threading.Volatile.Read(ref _started) != 0;

    public static void Run(GameData data, AiConfig cfg) {
        // Exchange lets exactly one caller through, even when calls race on several threads.
        if (System.Threading.Interlocked.Exchange(ref _started, 1) != 0) return;
        // A fixed seed makes every warm-up play the same match.
        var spec = new MatchSpec { Seed = 1, MaxMinutes = Minutes, DecisionSeconds = 0.5,
            Seats = { new SeatSpec { Agent = "utility:balanced:hard", Team = 0 }, new SeatSpec { Agent = "utility:balanced:hard", Team = 1 } } };
        MatchRunner.Run(data, cfg, spec, null, null);
    }

    public static void Start(GameData data, AiConfig cfg, System.Action<System.Exception>? onError = null) {
        // This check only saves a thread. Run still decides who plays if two Starts race.
        if (Started) return;
        // Errors are caught so a failing warm-up cannot take down the process. Without onError
        // they are dropped.
        new System.Threading.Thread(() => { try { Run(data, cfg); } catch (System.Exception e) { onError?.Invoke(e); } })
            { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "AI warm-up" }.Start();
    }

    static int _started;
}
