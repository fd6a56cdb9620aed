using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim;

/// <summary>
/// What a tower's lifetime DAMAGE TAKEN is spent on (Player.Stats.TowerCoverBy). It answers one
/// question: is a tower tanking, is it decoying, or is it wasted?
///
/// "drew fire" is a tower being fought with; "drew flyers" is a tower in the path of anti-air or
/// bombs; "blocked" is a shot stopped on its way to something else; "pierced" and "splash" are
/// hits the tower took without being the shot's purpose.
/// </summary>
public static class TowerCover
{
    /// <summary>
    /// Adds a hit's damage to the owner's totals, keyed by the tower, how it drew the shot, what
    /// the shot was after, and which unit fired it.
    /// </summary>
    public static void Record(World w, Projectile p, Structure tower, Player owner, double hp, bool splash)
    {
        // Falls back to the shot's Visual when the firing structure no longer exists; the text
        // before the first ':' is read as a flyer key, or the whole string if it has no ':'.
        string cause = w.GetStructure(p.SourceId)?.Def.Id
            ?? UnitOf(w.Data, p.Visual.Split(':')[0]);
        var (how, target) = Classify(w, p, tower, splash);
        // Keyed by tower Id and def id, so each tower gets its own totals; the three labels join
        // with '|'.
        var key = (tower.Id, tower.Def.Id, $"{how}|{target}|{cause}");
        // A first hit on a key starts from 0, so it stores hp.
        owner.Stats.TowerCoverBy[key] =
            owner.Stats.TowerCoverBy.GetValueOrDefault(key) + hp;
    }

    private static (string how, string target) Classify(
        World w, Projectile p, Structure tower, bool splash)
    {
        // Checked before the projectile kind, so every splash hit counts as splash, whatever kind
        // caused it.
        if (splash) return ("splash", "nothing");
        var attacker = w.GetStructure(p.SourceId);

        switch (p.Kind)
        {
            // Anti-air and bombs are keyed to flyers, so a tower in their path is in the way
            // rather than the target. Re-pick from the firing structure to see what it was after.
            case ProjectileKind.Aerial:
            case ProjectileKind.Bomb:
            {
                if (attacker?.Def.Weapon is not { } aa) return ("drew flyers", "gone");
                // Re-picks with this tower excluded, giving what the attacker would go for if the
                // tower were not there.
                var t = Combat.AcquireTarget(w, attacker, aa, excludeStructureId: tower.Id);
                return ("drew flyers", Of(w, t));
            }
            case ProjectileKind.Pierce:
                return ("pierced", "nothing");
            case ProjectileKind.FirstContact:
                return ("blocked", Of(w, NextAlong(w, p, tower)));
            default:
            {
                // A shot aimed at another structure was stopped by this tower on the way.
                if (p.Target.Id != tower.Id)
                    return ("blocked", w.GetStructure(p.Target.Id) is { } aimed ? Of(aimed) : "gone");
                if (attacker?.Def.Weapon is not { } wd) return ("drew fire", "gone");
                var t = Combat.AcquireTarget(w, attacker, wd, excludeStructureId: tower.Id);
                // A Line or Cross weapon aimed at this tower still counts as blocked; the target
                // is the attacker's pick without the tower.
                var blocking = wd.Geometry is Geometry.Line or Geometry.Cross;
                return (blocking ? "blocked" : "drew fire", Of(w, t));
            }
        }
    }

    /// <summary>
    /// What a shot aimed past a tower was there to be stopped by: walking the rest of its path
    /// until it leaves the map, the first occupied tile holding a completed structure of the
    /// other side.
    /// </summary>
    private static TargetRef NextAlong(World w, Projectile p, Structure tower)
    {
        var map = w.Map;
        var walk = new TileWalk(p.Pos, p.Dir, p.MaxDistance - p.Traveled);
        while (walk.Next(out int tx, out int ty, out _))
        {
            if (!map.InBounds(tx, ty)) break;
            int id = w.Occupancy[map.Index(tx, ty)];
            // Skips empty tiles (0), the tower itself and the projectile's own excluded id.
            if (id == 0 || id == tower.Id || id == p.ExcludeId) continue;
            if (w.GetStructure(id) is { Completed: true } s && s.Team != p.Team)
                return new TargetRef(s.Id, false);
        }
        return TargetRef.None;
    }

    private static string Of(World w, TargetRef t)
    {
        if (t.IsNone) return "nothing";
        if (t.IsFlyer) return "flyers";
        return w.GetStructure(t.Id) is { } s ? Of(s) : "gone";
    }

    private static string Of(Structure s)
    {
        if (s.Def is not { } d) return "gun";
        // First match wins, so a Core structure is "core" even if it is also a tower.
        if (d.Category == UnitCategory.Core) return "core";
        if (d.IsTower) return "tower";
        if (d.Category == UnitCategory.Infrastructure) return "infra";
        if (d.Weapon is { } wd)
        {
            if (wd.Mode == WeaponMode.Launcher) return "launcher";
            if (wd.AntiAir) return "anti-air";
        }
        return "gun";
    }

    /// <summary>
    /// The unit that fires shots labelled with a flyer's key; the first unit in the list whose
    /// weapon carries that key wins, and the key itself stands in when none does.
    /// </summary>
    private static string UnitOf(GameData data, string key) =>
        data.UnitList.FirstOrDefault(u => u.Weapon?.Flyer == key)?.Id ?? key;
}
