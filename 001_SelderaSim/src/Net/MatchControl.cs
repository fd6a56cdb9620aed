/*
 * Tracks the pause, resume and disconnect state of one match in a shared NetStatus. Request
 * handles a player's pause or resume. Disconnected starts a grace timer for a player. Update
 * counts down both the resume delay and those timers by dt, and drops any player whose timer runs
 * out. Every change ends in Refresh, so Status.Paused stays true while anyone holds a pause or
 * anyone is still being waited for.
 */
using System.Linq;

namespace Seldera.Sim.Net;

// ---- pause & reconnect ----

public sealed class MatchControl
{
    private readonly MultiplayerConfig _cfg;
    public NetStatus Status { get; } = new NetStatus();

    public MatchControl(int players, MultiplayerConfig cfg)
    {
        _cfg = cfg;
        // Each player starts with the same pause allowance. All three arrays are indexed by player
        // number, so players are expected to be numbered 0 to players-1.
        Status.PausesLeft = Enumerable.Repeat(cfg.PausesPerPlayer, players).ToArray();
        Status.Dropped = new bool[players];
        Status.PingMs = new int[players];
    }

    /// Applies a pause/resume; returns an error message or null if it took effect.
    public string Request(int player, bool pause)
    {
        // Out-of-range and dropped players get an error message here, whereas Disconnected and
        // Drop index the arrays directly.
        if (player < 0 || player >= Status.Dropped.Length || Status.Dropped[player]) return "Not in this match";
        if (pause)
        {
            if (Status.PausedBy >= 0) return "Already paused";
            if (Status.PausesLeft[player] <= 0) return "No pauses left";
            Status.PausesLeft[player]--;
            Status.PausedBy = player;
            Status.ResumeIn = _cfg.ResumeDelaySeconds;
        }
        else
        {
            if (Status.PausedBy < 0)
            {
                // With no pause active, a resume succeeds as a no-op unless a disconnect wait is
                // what keeps the match paused.
                return Status.Waiting.Count > 0 ? "Waiting for a disconnected player" : null;
            }
            // The remaining delay is rounded up for the message: a ResumeIn of 2.3 reports "Can
            // resume in 3s".
            if (Status.ResumeIn > 0) return $"Can resume in {System.Math.Ceiling(Status.ResumeIn):0}s";
            Status.PausedBy = -1;
        }
        Refresh();
        return null;
    }

    public void Disconnected(int player)
    {
        // A second disconnect for the same player does not restart that player's timer.
        if (Status.Dropped[player] || Status.Waiting.Any(w => w.Player == player)) return;
        Status.Waiting.Add((player, _cfg.DisconnectWaitSeconds));
        Refresh();
    }

    public void Drop(int player)
    {
        Status.Waiting.RemoveAll(w => w.Player == player);
        Status.Dropped[player] = true;
        Refresh();
    }

    public void DropWaiting()
    {
        // Waiting is copied first because Drop removes entries from it while this loop runs.
        foreach (var (player, _) in Status.Waiting.ToList()) Drop(player);
    }

    /// Returns true when the resume countdown ran out or a player has been dropped this tick.
    public bool Update(double dt)
    {
        bool changed = false;
        if (Status.PausedBy >= 0 && Status.ResumeIn > 0)
        {
            Status.ResumeIn = System.Math.Max(0, Status.ResumeIn - dt);
            // Max clamps the countdown at zero, so changed is reported only on the tick it reaches
            // zero.
            changed |= Status.ResumeIn == 0;
        }
        // The loop runs backwards because Drop removes entry i. Entries below i keep their
        // positions and are still visited.
        for (int i = Status.Waiting.Count - 1; i >= 0; i--)
        {
            var (player, left) = Status.Waiting[i];
            left -= dt;
            if (left <= 0) { Drop(player); changed = true; }
            else Status.Waiting[i] = (player, left);
        }
        return changed;
    }

    private void Refresh() => Status.Paused = Status.PausedBy >= 0 || Status.Waiting.Count > 0;
}
