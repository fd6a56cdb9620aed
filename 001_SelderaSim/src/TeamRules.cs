namespace Seldera.Sim;

/// <summary>
/// What an eliminated player leaves behind to the team.
/// </summary>
public static class TeamRules
{
    /// <summary>
    /// Hands the eliminated player's living Nodejacks to alive teammates, round-robin by id.
    /// Nothing changes when no teammate is left.
    /// </summary>
    public static void PassOnNodejacks(World w, Player gone)
    {
        // Only living teammates inherit, taken in id order.
        var heirs = w.Players.Where(p => p.Team == gone.Team && p.Id != gone.Id && !p.Eliminated).OrderBy(p => p.Id).ToList();
        if (heirs.Count == 0) return;
        int rr = 0;
        // Dealt in structure-id order. Heirs 3 and 5 with Nodejacks 10, 11 and 12 get 3, 5 and 3.
        foreach (var s in w.Structures.Where(s => !s.Dead && s.Owner == gone.Id && s.Def.Role == InfraRole.Nodejack).OrderBy(s => s.Id))
            s.Owner = heirs[rr++ % heirs.Count].Id;
    }
}
