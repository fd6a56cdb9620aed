namespace Seldera.Sim;

public static class TickTimer
{
    /// <summary>
    /// Remainders at or below this snap to zero so timers finish on a tick instead of leaving a
    /// tiny residue.
    /// </summary>
    public const double Epsilon = 1e-6;

    /// <summary>Subtract dt and clamp at zero.</summary>
    public static double Down(double left, double dt) => left - dt > Epsilon ? left - dt : 0;
}
