using System;
using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// Aim lines for beams and turret gadgets: where a gadget's shot would travel if it were
/// fired at the targets right now.
public static class ShotLines
{
    public readonly record struct Target(int Id, RectD Rect);
    public sealed record Lane(V2 From, V2 End, V2? Hit, List<RectD> HitRects, bool Pierce, Color Tint);

    public static List<Lane> Compute(GameData data, UnitDef def, V2 center, Facing facing,
                                     IReadOnlyList<Target> targets, Color tint, HashSet<int>? hitIds = null)
    {
        var lanes = new List<Lane>();
        if (def.Weapon is not { } wd) return lanes;
        if (!def.Rotatable) facing = Facing.South; // fixed muzzle
        double range = data.Tiles(wd.Range);
        // Only beams pierce; every other mode stops at the nearest target on each lane.
        bool pierce = wd.Mode == WeaponMode.Pierce;

        void Line(Facing f)
        {
            var hits = new List<(double t, Target tg)>();
            foreach (var tg in targets)
                if (WeaponGeometry.LineDistance(center, f, range, tg.Rect) is { } t)
                    hits.Add((t, tg));
            lanes.Add(Finish(f.Dir(), hits));
        }
        void Fan(V2 dir)
        {
            var hits = new List<(double t, Target tg)>();
            foreach (var tg in targets)
                if (tg.Rect.SolidEnter(center, dir) is { } t && t <= range) hits.Add((t, tg));
            lanes.Add(Finish(dir, hits));
        }

        switch (wd.Geometry)
        {
            case Geometry.Line: Line(facing); break;
            // Cross always casts all four cardinals, whatever the current facing.
            case Geometry.Cross: for (int i = 0; i < 4; i++) Line((Facing)i); break;
            case Geometry.Fan: foreach (double da in wd.FanAngles) Fan(facing.Dir().Rotated(da)); break;
            // An unhandled geometry previews no lanes.
            default: return lanes;
        }
        return lanes;

        Lane Finish(V2 dir, List<(double t, Target tg)> hits)
        {
            // Sorting by entry distance makes hits[0] the nearest contact.
            hits.Sort((a, b) => a.t.CompareTo(b.t));
            // A non-piercing lane keeps only its first hit, so hitIds and HitRects never list
            // targets behind it.
            if (!pierce && hits.Count > 1) hits.RemoveRange(1, hits.Count - 1);
            foreach (var (_, tg) in hits) hitIds?.Add(tg.Id);
            // End always runs the full range; Hit marks the first contact and is null when nothing
            // is hit.
            return new Lane(center, center + dir * range,
                hits.Count > 0 ? center + dir * hits[0].t : null,
                hits.ConvertAll(h => h.tg.Rect), pierce, tint);
        }
    }

    /// Structures a shot owned by `team` could hit if fired now: every live structure of
    /// other teams plus the team's own collateral objectives.
    /// `excludeId` is the owner; `extra` is a preview build being placed.
    public static List<Target> TargetsFor(World w, int team, int excludeId, Target? extra = null)
    {
        var list = new List<Target>();
        foreach (var st in w.Structures)
        {
            // && binds tighter than ||: dead structures are skipped, and so are own-team ones
            // unless they are collateral objectives.
            if (st.Dead || st.Team == team && !Combat.IsCollateralObjective(w, st)) continue;
            if (st.Id != excludeId) list.Add(new Target(st.Id, st.Rect));
        }
        // The preview target is added without the dead, team or owner checks.
        if (extra is { } p) list.Add(p);
        return list;
    }

    public static readonly Color HitColor = new("ff4d2e"); // a lane that connects — reads "this will hit"
}
