/*
 * Scores a position for one player as a weighted sum of side terms, minus the average score of its
 * living enemies. A finished or eliminated game returns plus or minus the configured win value
 * instead. Side adds up weighted flux, per-minute income, structure value, node reserves, core
 * health, influenced territory and threat on the core. InfluencedLand estimates owned territory by
 * sampling the map.
 */
namespace Seldera.Sim.Ai;

public sealed record SideScore(
    double Flux, double Income, double Combat, double Infrastructure,
    double NodeReserve, double Core, double Territory, double CoreThreat)
{
    public double Total => Flux + Income + Combat + Infrastructure + NodeReserve + Core + Territory + CoreThreat;
}

public static class Evaluator
{
    public static double Evaluate(World w, int playerId, AiConfig cfg)
    {
        var me = w.PlayerById(playerId);
        if (w.GameOver)
        {
            // Game over is checked first, so a finished match always returns the full win value,
            // positive or negative by team.
            return w.WinningTeam == me.Team ? cfg.Evaluation.Win : -cfg.Evaluation.Win;
        }
        if (me.Eliminated)
        {
            return -cfg.Evaluation.Win;
        }
        var enemies = w.Players.Where(p => p.Team != me.Team && !p.Eliminated).ToList();
        double own = Side(w, playerId, cfg).Total;
        if (enemies.Count == 0)
        {
            return own;
        }
        // Averaging keeps the score independent of enemy count: own 500 against enemies at 300 and
        // 100 gives 500 - 200 = 300.
        double opposition = enemies.Average(p => Side(w, p.Id, cfg).Total);
        return own - opposition;
    }

    public static SideScore Side(World w, int playerId, AiConfig cfg)
    {
        var weights = cfg.Evaluation;
        var data = w.Data;
        var economy = data.Balance.Economy;
        var player = w.PlayerById(playerId);
        if (player.Eliminated)
        {
            return new(0, 0, 0, 0, 0, 0, 0, 0);
        }
        // For example, a PulseSeconds of 5 gives 12 pulses per minute.
        double pulsesPerMinute = 60.0 / economy.PulseSeconds;
        var core = w.GetStructure(player.CoreId);
        // A living core adds a fixed base yield on top of the nodejacks below.
        double yield = core is null ? 0 : economy.CoreYieldInNodejacks * economy.NodejackYieldPerPulse;
        double combat = 0, infrastructure = 0, reserve = 0;
        foreach (var s in w.Structures)
        {
            if (s.Dead || s.Owner != playerId || s.Def.Category == UnitCategory.Core)
            {
                continue;
            }
            // Finished structures are worth cost times health fraction, unfinished ones cost times
            // build progress: cost 100 at 30/60 hp is 50, and at 0.4 progress it is 40.
            double value = data.CostOf(s.Def) * (s.Completed ? s.Hp / s.MaxHp : s.BuildProgress);
            if (s.Def.Category == UnitCategory.Infrastructure)
            {
                infrastructure += value;
            }
            else
            {
                combat += value;
            }
            // Reserve counts what is left in the node. Yield is added only once the structure is
            // complete, capped by the remaining amount so a nearly empty node yields less.
            if (s.Def.Role == InfraRole.Nodejack)
            {
                var node = w.GetNode(s.NodeId);
                if (node is not null)
                {
                    reserve += node.Amount;
                    if (s.Completed)
                    {
                        yield += Math.Min(economy.NodejackYieldPerPulse, node.Amount);
                    }
                }
            }
        }
        double threat = 0;
        // Building the threat field is skipped entirely when its weight is zero.
        if (core is not null && weights.CoreThreat != 0)
        {
            threat = new ThreatField(w, player.Team, cfg.Candidates.LauncherDuty).DpsOn(core) * weights.CoreThreat;
        }
        return new SideScore(
            player.Flux * weights.Flux,
            yield * pulsesPerMinute * weights.IncomePerMinute,
            combat * weights.Combat,
            infrastructure * weights.Infrastructure,
            reserve * weights.NodeReserve,
            core is null ? 0 : core.Hp / core.MaxHp * weights.CoreHp,
            InfluencedLand(w, playerId) / 100 * weights.TerritoryPer100Tiles,
            threat);
    }

    public static double InfluencedLand(World w, int playerId)
    {
        // Range is converted to tiles and squared so samples are compared by squared distance
        // without a square root.
        var rangeSources = w.Structures
            .Where(s => !s.Dead && s.Completed && s.Owner == playerId && s.Def.InfluenceRange > 0)
            .Select(s => (s.Center, Range2: Math.Pow(w.Data.Tiles(s.Def.InfluenceRange), 2))).ToList();
        if (rangeSources.Count == 0)
        {
            return 0;
        }
        var map = w.Map;
        int land = 0;
        // Samples every third tile from index 1 at its centre; each land sample within any
        // source's range stands for a 3×3 block, so 40 hits give 360 tiles.
        for (int y = 1; y < map.Height; y += 3)
        {
            for (int x = 1; x < map.Width; x += 3)
            {
                if (!map.IsLand(x, y))
                {
                    continue;
                }
                var tile = new V2(x + 0.5, y + 0.5);
                foreach (var (source, r2) in rangeSources)
                {
                    if ((tile - source).LengthSq <= r2)
                    {
                        land++;
                        break;
                    }
                }
            }
        }
        return land * 3 * 3;
    }
}
