using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// A raised structure: model subtree + construction ghost + turret/spinners/bay doors.
public sealed class StructureView
{
    public Node3D Root { get; }
    public UnitModel Model { get; }
    public int Id { get; }
    public int Owner { get; }
    private readonly UnitDef _def;
    private readonly float _facingYaw;
    private readonly StandardMaterial3D _ghostMat;
    /// <summary>
    /// Index-aligned with Model.Meshes; SetGhost restores by position, so the mesh list must not
    /// change.
    /// </summary>
    private readonly List<Material?> _originalOverrides = new();
    private readonly Dictionary<StandardMaterial3D, float> _glowBase = new();
    private bool _ghost;
    private float _turretYaw;  // relative to body facing
    private Facing _aim;       // last sim aim (cross), to detect changes
    private float _aimFrom;    // yaw at last change
    private float _time;
    private float _doorOpen;   // 0 closed .. 1 open

    public StructureView(Structure s, UnitModel model, Color team)
    {
        Id = s.Id;
        Owner = s.Owner;
        _def = s.Def;
        Model = model;
        Root = new Node3D { Name = $"{s.Def.Id}_{s.Id}" };
        Root.Position = new Vector3((float)s.Center.X, 0, (float)s.Center.Y);
        _facingYaw = EntityLayer.FacingYaw(s.Facing);
        model.Root.Rotation = new Vector3(0, _facingYaw, 0);
        Root.AddChild(model.Root);

        foreach (var mi in model.Meshes) _originalOverrides.Add(mi.MaterialOverride);
        // Base emission is captured once so the per-frame multipliers in Update never compound.
        foreach (var m in model.GlowMaterials) _glowBase[m] = m.EmissionEnergyMultiplier;

        _ghostMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(team.Lightened(0.3f), 0.32f),
            EmissionEnabled = true, Emission = team, EmissionEnergyMultiplier = 0.5f,
        };

        if (s.Def.Weapon is { Geometry: Geometry.Cross })
        {
            _aim = s.AimDir;
            // Turret yaw is body-relative and wrapped to [-π, π]; seeding it from the current aim
            // avoids a swing on spawn.
            _turretYaw = _aimFrom = Mathf.Wrap(EntityLayer.FacingYaw(s.AimDir) - _facingYaw, -Mathf.Pi, Mathf.Pi);
        }
        _turretBase = model.Turret?.Position ?? Vector3.Zero;
        _recoil = Recoil.GetValueOrDefault(s.Def.Id);
    }

    private void SetGhost(bool on)
    {
        // Skips re-assigning materials and shadow settings every frame.
        if (_ghost == on) return;
        _ghost = on;
        for (int i = 0; i < Model.Meshes.Count; i++)
        {
            Model.Meshes[i].MaterialOverride = on ? _ghostMat : _originalOverrides[i];
            Model.Meshes[i].CastShadow = on
                ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On;
        }
    }

    /// Bay doors open ahead of a launch and stay open briefly after firing; beacons blink
    /// alternately while the bay is busy.
    private void AnimateBay(Structure s, bool active, float dt)
    {
        // Launching means the bay has room for another flyer, the launch is under DoorLead seconds
        // away and a target exists.
        bool launching = s.Def.Weapon is { } wd && s.ActiveFlyers < wd.MaxFlyers
            && s.LaunchTimer > 0 && s.LaunchTimer < DoorLead && !s.Target.IsNone;
        bool open = active && (launching || s.SinceFired < DoorHold);
        // Doors open fast and close slowly: a full swing takes about 0.14 s to open and 0.4 s to
        // close.
        _doorOpen = Mathf.MoveToward(_doorOpen, open ? 1f : 0f, (open ? DoorOpenRate : DoorCloseRate) * dt);
        // Smoothstep easing, e.g. 0.25 open gives 0.156 and 0.5 gives 0.5.
        float eased = _doorOpen * _doorOpen * (3f - 2f * _doorOpen);
        foreach (var (door, closed, opened) in Model.Doors)
            door.Position = closed.Lerp(opened, eased);
        bool beacon = active && (launching || s.SinceFired < BeaconSeconds);
        // The phase flips every 1/BeaconRate seconds, so even and odd blinkers alternate.
        int phase = (int)(_time * BeaconRate) % 2;
        for (int i = 0; i < Model.Blinkers.Count; i++)
            Model.Blinkers[i].Visible = beacon && i % 2 == phase;
    }

    public void Update(World w, Structure s, float dt, float alpha)
    {
        _time += dt;
        bool ghost = s.State == StructureState.Constructing;
        SetGhost(ghost);
        if (ghost)
        {
            float p = (float)s.BuildProgress;
            var c = _ghostMat.AlbedoColor;
            // Ghost alpha climbs from 0.18 at no progress to 0.43 when built, with a ±0.06
            // shimmer; RGB is kept.
            _ghostMat.AlbedoColor = new Color(c,
                0.18f + 0.25f * p + 0.06f * Mathf.Sin(_time * 5f));
            // Ghosts skip spinners, bay, turret and glow entirely.
            return;
        }

        bool active = s.State == StructureState.Active;
        // Outside Active, spinners turn at a quarter of their speed.
        float spinMul = active ? 1f : 0.25f;

        // Spinners (generators' rings): advance regardless, slower when cold.
        foreach (var n in Model.Spinners)
        {
            // A node without a "speed" meta spins at 1.
            float spd = n.HasMeta("speed") ? (float)n.GetMeta("speed") : 1f;
            n.RotateY(dt * spd * spinMul * 1.6f);
        }

        if (Model.Doors.Count > 0 || Model.Blinkers.Count > 0)
            AnimateBay(s, active, dt);

        // Turret: aim at live target, ease toward it.
        if (Model.Turret is not null && s.Def.Weapon is { } wd)
        {
            float? desiredYaw = null;
            if (wd.Geometry == Geometry.Cross)
            {
                // Aim is per-cardinal, committed over SwitchDelay: the turret eases around
                // (shortest way) from wherever it was when the switch was ordered.
                if (s.AimDir != _aim) { _aim = s.AimDir; _aimFrom = _turretYaw; }
                float target = Mathf.Wrap(EntityLayer.FacingYaw(s.AimDir) - _facingYaw, -Mathf.Pi, Mathf.Pi);
                // u runs 0→1 as SwitchTimer drains; a zero SwitchDelay snaps straight to the new
                // cardinal.
                float u = wd.SwitchDelay > 0
                    ? 1f - Mathf.Clamp((float)(s.SwitchTimer / wd.SwitchDelay), 0, 1) : 1f;
                // Wrapping the difference makes the turret take the shorter way round.
                _turretYaw = _aimFrom + Mathf.Wrap(target - _aimFrom, -Mathf.Pi, Mathf.Pi) * (u * u * (3 - 2 * u));
            }
            else if (!s.Target.IsNone)
            {
                // If the target no longer exists, desiredYaw stays null and the turret holds its
                // yaw.
                V2? tp = s.Target.IsFlyer ? w.GetFlyer(s.Target.Id)?.Pos : w.GetStructure(s.Target.Id)?.Center;
                if (tp is { } p)
                    desiredYaw = EntityLayer.YawOf(p - s.Center);
            }
            if (desiredYaw is { } yaw)
            {
                float rel = Mathf.Wrap(Mathf.Wrap(yaw - _facingYaw, -Mathf.Pi, Mathf.Pi) - _turretYaw, -Mathf.Pi, Mathf.Pi);
                // Frame-rate independent ease: at dt = 1/60 it closes about 15% of the remaining
                // angle per frame.
                _turretYaw += rel * (1f - Mathf.Exp(-10f * dt));
            }
            Model.Turret.Rotation = new Vector3(Model.Turret.Rotation.X, _turretYaw, Model.Turret.Rotation.Z);

            // One-shot recoil: hard kick on the shot tick, ease back over ~0.3 s.
            if (_recoil > 0)
            {
                float k = (float)s.SinceFired;
                // Kicks out over 40 ms, then returns quadratically to rest by 0.35 s, e.g. k =
                // 0.195 gives 0.25.
                float u = k < 0.04f ? k / 0.04f
                        : k < 0.35f
                            ? Mathf.Pow(1f - (k - 0.04f) / 0.31f, 2) : 0f;
                // Offset along the turret's yaw from the rest position, so the kick never
                // accumulates.
                Model.Turret.Position = _turretBase
                    + new Vector3(Mathf.Sin(_turretYaw), 0, Mathf.Cos(_turretYaw)) * (_recoil * u);
            }
        }

        // Glow ramps up while charging.
        float rise = s.State == StructureState.SpinUp ? 0.35f + 0.65f * (1f - (float)(s.SpinUpLeft / Mathf.Max(0.01f, (float)w.Data.SpinUp(s.Def)))) : 1f;
        // Pulse after firing — one eased flare on the model's own glow meshes.
        float pulse = s.SinceFired < 0.25 ? 1f + 1.5f * (1f - (float)s.SinceFired / 0.25f) : 1f;
        // Critical: flicker the glow like it's shorting out.
        bool critical = (float)(s.Hp / s.MaxHp) < 0.35f;
        // Glow drops to a quarter whenever the product of the two sines exceeds 0.3.
        float flicker = critical
            ? (Mathf.Sin(_time * 23f) * Mathf.Sin(_time * 7.3f) > 0.3f ? 0.25f : 1f) : 1f;
        // A breathing wave, phased by id; warning units breathe hard.
        float breath = 1f + 0.12f * Mathf.Sin(_time * 2.2f + Id);
        // Warning units override the gentle breath with a swing between 1 and 4.
        if (w.ScenarioPolicy?.WarningUnits?.Contains(Id) == true)
            breath = 2.5f + 1.5f * Mathf.Sin(_time * 4f);
        foreach (var (m, baseE) in _glowBase)
            m.EmissionEnergyMultiplier = baseE * rise * pulse * flicker * breath;
    }

    private readonly float _recoil;
    private readonly Vector3 _turretBase;

    /// <summary>
    /// Shared by every StructureView; times are seconds, rates are per second.
    /// </summary>
    public static float DoorLead = 0.45f;
    public static float DoorHold = 0.9f;
    public static float BeaconSeconds = 2.2f;
    public static float DoorOpenRate = 7f;
    public static float DoorCloseRate = 2.5f;
    public static float BeaconRate = 6f;

    /// Per-weapon recoil kick in world units; structures not listed don't kick.
    private static readonly Dictionary<string, float> Recoil = new()
    {
        ["tidewatch_array"] = 0.24f,
    };
}
