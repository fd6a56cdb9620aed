/*
 * Estimates how much enemy weapon damage per second reaches structures or rectangles. The
 * constructor records each qualifying weapon structure as a Gun, with range in tiles and DPS. The
 * plain queries add up each gun's full DPS. ShareAmong splits each gun's DPS across the targets it
 * can damage, and from then on the shared queries use those portions. WithGuns builds an extended
 * copy that keeps the split. Aerial guns never count against aerial-immune targets, and a
 * caller-supplied factor can scale their shared DPS by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim.Ai;

/// <summary>Enemy threat estimate: every built gun with its reach, for deciding
/// whether a tile/structure is covered and whether units are likely to die there.</summary>
public sealed class ThreatField
{
    private readonly World _w;
    /// <summary>
    /// Per-gun DPS portion after ShareAmong; while null, SharedDpsOn(Structure) falls back to full
    /// DPS.
    /// </summary>
    private double[]? _share;
    /// <summary>
    /// Number of targets each gun can damage; SharedSourcesOn adds one to it to model an extra
    /// target.
    /// </summary>
    private int[]? _targetCounts;
    /// <summary>
    /// Targets each gun can damage, in the same order as _guns.
    /// </summary>
    private List<Structure>[]? _hits;
    /// <summary>
    /// Multiplier for an aerial gun's shared DPS at a given point.
    /// </summary>
    private Func<Gun, V2, double>? _airShare;
    public IReadOnlyList<Gun> Guns => _guns;
    private readonly List<Gun> _guns = new();

    /// <summary>
    /// Used by WithGuns, which fills the guns itself instead of scanning the world.
    /// </summary>
    private ThreatField(World w) => _w = w;

    /// <summary>Every live weapon structure on <c>w</c> whose team isn't <c>team</c>. Launcher
    /// DPS is taken at <paramref name="launcherDuty"/>. <paramref name="onlyTeam"/> counts
    /// one team's guns only.</summary>
    public ThreatField(World w, int team, double launcherDuty, int? onlyTeam = null)
    {
        _w = w;
        GameData data = w.Data;
        foreach (var s in w.Structures)
        {
            // Dead structures and the caller's own team never count as threats.
            if (s.Dead || s.Team == team) continue;
            WeaponDef? wd = s.Def.Weapon;
            if (wd == null) continue;
            if (onlyTeam is { } t && s.Team != t) continue;
            bool launcher = wd.Mode == WeaponMode.Launcher;
            // Launcher DPS depends on launcherDuty; all other weapons use their listed DPS.
            double dps = launcher ? AirDefense.LauncherDps(data, wd, launcherDuty) : data.DamagePerSecond(wd.Dps);
            _guns.Add(new Gun(s.Id, s.Team, s.Center, s.Facing, wd,
                data.Tiles(wd.Range), data.Tiles(wd.MinRange), dps, launcher));
        }
    }

    public bool Covers(in Gun g, RectD r)
        => WeaponGeometry.Test(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, r,
                            out _) is not null;
    /// <summary>
    /// plan: true also counts unfinished enemy towers as blockers.
    /// </summary>
    public bool Damages(in Gun g, Structure s) => ShotModel.Damages(_w, g.Team, g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, s, plan: true);
    public bool TowerWouldStop(in Gun g, Structure s, RectD tower)
        => ShotModel.TowerWouldStop(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, s, tower);

    public double DpsOn(Structure s)
    {
        double sum = 0;
        foreach (var g in _guns)
            if ((!s.Def.ImmuneToAerial || !g.Aerial) && Damages(g, s)) sum += g.Dps;
        return sum;
    }

    /// <summary>Splits each gun's DPS evenly among the <paramref name="targets"/> it can damage.</summary>
    public void ShareAmong(IReadOnlyList<Structure> targets, Func<Gun, V2, double> airShare)
    {
        _share = new double[_guns.Count];
        _targetCounts = new int[_guns.Count];
        _hits = new List<Structure>[_guns.Count];
        _airShare = airShare;
        for (int i = 0; i < _guns.Count; i++)
        {
            Gun g = _guns[i];
            var hits = _hits[i] = new List<Structure>();
            foreach (var t in targets)
                if ((!t.Def.ImmuneToAerial || !g.Aerial) && Damages(g, t)) hits.Add(t);
            int n = hits.Count;
            // A 30 DPS gun that hits 3 targets gives 10 to each; a gun with no targets gives 0.
            _share[i] = n > 0 ? g.Dps / n : 0;
            _targetCounts[i] = n;
        }
    }

    /// <summary>A copy with <paramref name="extra"/> guns added; if shares were computed, the
    /// new guns' shares are split among <paramref name="targets"/>.</summary>
    public ThreatField WithGuns(IReadOnlyList<Gun> extra, IReadOnlyList<Structure> targets)
    {
        var f = new ThreatField(_w) { _airShare = _airShare };
        f._guns.AddRange(_guns);
        f._guns.AddRange(extra);
        // Without computed shares, the copy holds only the combined gun list.
        if (_share == null) return f;
        int n = f._guns.Count;
        f._share = new double[n];
        f._targetCounts = new int[n];
        f._hits = new List<Structure>[n];
        Array.Copy(_share, f._share, _guns.Count);
        Array.Copy(_targetCounts!, f._targetCounts, _guns.Count);
        // Array.Copy copies list references, so both fields share the existing guns' hit lists.
        Array.Copy(_hits!, f._hits, _guns.Count);
        // New guns are split only among the targets given here.
        for (int i = _guns.Count; i < n; i++)
        {
            Gun g = f._guns[i];
            var hits = f._hits[i] = targets.Where(t => (!t.Def.ImmuneToAerial || !g.Aerial) && Damages(g, t)).ToList();
            f._targetCounts[i] = hits.Count;
            f._share[i] = hits.Count > 0 ? g.Dps / hits.Count : 0;
        }
        return f;
    }

    public IReadOnlyList<Structure> TargetsOf(int gunIndex)
    {
        // Before ShareAmong has run, every gun reports no targets.
        IReadOnlyList<Structure>? hits = _hits?[gunIndex];
        return hits ?? Array.Empty<Structure>();
    }

    public double SharedDpsOn(Structure s)
    {
        if (_share == null) return DpsOn(s);
        double sum = 0;
        for (int i = 0; i < _guns.Count; i++)
        {
            Gun g = _guns[i];
            // Guns that hit none of the shared targets add nothing, even when they could damage s.
            if (_share[i] <= 0) continue;
            if ((s.Def.ImmuneToAerial && g.Aerial) || !Damages(g, s)) continue;
            double dps = _share[i];
            // Aerial DPS is scaled by the multiplier at the structure's centre.
            if (g.Aerial && _airShare != null) dps *= _airShare(g, s.Center);
            sum += dps;
        }
        return sum;
    }
    public double SharedDpsOn(Structure s, Func<Gun, double> weight)
    {
        if (_share == null) return DpsOn(s);
        double sum = 0;
        for (int i = 0; i < _guns.Count; i++)
        {
            Gun g = _guns[i];
            if (_share[i] <= 0) continue;
            if ((s.Def.ImmuneToAerial && g.Aerial) || !Damages(g, s)) continue;
            double dps = _share[i];
            if (g.Aerial && _airShare != null) dps *= _airShare(g, s.Center);
            // Each gun's contribution is also weighted by the caller's per-gun factor.
            sum += dps * weight(g);
        }
        return sum;
    }
    /// <summary>
    /// Unlike the structure overloads, this one never falls back to DpsOn; it always sums
    /// SharedSourcesOn.
    /// </summary>
    public double SharedDpsOn(RectD r, bool immuneToAerial = false, Facing? shield = null, UnitDef? def = null)
    {
        double sum = 0;
        foreach (var x in SharedSourcesOn(r, immuneToAerial, shield, def)) sum += x.Dps;
        return sum;
    }
    public IEnumerable<(Gun Gun, double Dps)> SharedSourcesOn(
        RectD r, bool immuneToAerial = false, Facing? shield = null, UnitDef? def = null)
    {
        for (int i = 0; i < _guns.Count; i++)
        {
            Gun g = _guns[i];
            if (immuneToAerial && g.Aerial) continue;
            // No direction means the rectangle lies outside the gun's geometry.
            if (ShotModel.ShotDir(g.Center, g.Facing, g.Weapon, g.Range, g.MinRange, r) is not { } dir) continue;
            // Shield and blocker checks apply only to non-aerial guns, and the shield test runs
            // only when both a shield facing and a def are given.
            if (!g.Aerial && ((shield is { } f && def != null && ShotModel.FacesShield(def, f, r, g.Center, dir))
                              || ShotModel.Blocked(_w, g.Team, g.Center, dir, g.Weapon, r, plan: true)))
                continue;
            // The rectangle counts as one more target: a 30 DPS gun already sharing 2 targets
            // gives 30 / 3 = 10.
            double dps = _targetCounts == null ? g.Dps : g.Dps / (_targetCounts[i] + 1);
            if (g.Aerial && _airShare != null) dps *= _airShare(g, r.Center);
            yield return (g, dps);
        }
    }

    /// <summary>
    /// Before ShareAmong has run, each gun's full DPS is its share.
    /// </summary>
    public double ShareOf(int gunIndex) => _share?[gunIndex] ?? _guns[gunIndex].Dps;

    /// <summary>Guns that can damage <paramref name="s"/>, nearest first.</summary>
    public List<Gun> SourcesOn(Structure s)
        => _guns.Where(g => (!s.Def.ImmuneToAerial || !g.Aerial) && Damages(g, s))
            .OrderBy(g => V2.Distance(g.Center, s.Center)).ToList();

    /// <summary>
    /// Checks only geometric reach; shields and blockers are ignored here, unlike DpsOn(Structure).
    /// </summary>
    public double DpsOn(RectD r, bool immuneToAerial = false)
    {
        double sum = 0;
        foreach (var g in _guns)
            if ((!immuneToAerial || !g.Aerial) && Covers(g, r)) sum += g.Dps;
        return sum;
    }

    /// <summary>Guns that reach rect <paramref name="r"/>, nearest first.</summary>
    public List<Gun> SourcesOn(RectD r, bool immuneToAerial = false)
    {
        var c = r.Center;
        return _guns.Where(g => (!immuneToAerial || !g.Aerial) && Covers(g, r))
            .OrderBy(g => V2.Distance(g.Center, c)).ToList();
    }

    public readonly record struct Gun(int Id, int Team, V2 Center, Facing Facing, WeaponDef Weapon,
        double Range, double MinRange, double Dps, bool Aerial);
}
