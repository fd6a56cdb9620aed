using Godot;

namespace Seldera.Client;

/// <summary>
/// RTS angled camera rig with a default 56° pitch.
/// Yaw faces north by default.
/// </summary>
public partial class CameraRig : Node3D
{
    public const float PitchDegrees = 56.0f;
    public const float MinDistance = 14f;
    public const float MaxDistance = 170f;

    public Camera3D Camera { get; private set; }
    public Vector2 Focus { get; private set; } // ground x,z focus point
    public float Distance { get; private set; } = 60f;
    public float Pitch { get; private set; } = PitchDegrees;
    public float Yaw { get; private set; } = 0f;
    private Vector2 _mapSize = new(100, 100);
    private Tween _scriptedPan;

    public override void _Ready()
    {
        Camera = new Camera3D
        {
            Fov = 34f,
            Near = 0.5f,
            Far = 600f,
            Current = true,
        };
        AddChild(Camera);
        Apply();
    }

    public void Setup(int width, int height)
    {
        _mapSize = new Vector2(width, height);
        Apply();
    }

    public void CenterOn(Vector2 ground)
    {
        _scriptedPan?.Kill();
        ApplyPan(ground);
    }

    // Sets the focus directly; also the step target of scripted pans.
    private void ApplyPan(Vector2 ground)
    {
        Focus = ground;
        Apply();
    }

    // Scripted pan: a tween of Focus that any new pan or user pan kills.
    public void PanTo(Vector2 ground)
    {
        _scriptedPan?.Kill();
        _scriptedPan = CreateTween();
        _scriptedPan.TweenMethod(Callable.From<Vector2>(ApplyPan), Focus, ground, 0.75).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
    }

    public void SetView(float pitchDegrees, float yawDegrees = 0f)
    {
        Pitch = pitchDegrees;
        Yaw = yawDegrees;
        Apply();
    }

    public void SetDistance(float d)
    {
        Distance = Mathf.Clamp(d, MinDistance, MaxDistance);
        Apply();
    }

    public void PanPixels(Vector2 delta, Vector2 viewportSize)
    {
        _scriptedPan?.Kill();
        // One pixel maps to worldPerPixel at the focus distance; the vertical
        // component is divided by sin(pitch) to compensate for the tilt, so
        // equal drags cover equal ground.
        var worldPerPixel = 2f * Distance * Mathf.Tan(Mathf.DegToRad(Camera.Fov * 0.5f)) / Mathf.Max(1f, viewportSize.Y);
        var pitch = Mathf.DegToRad(Pitch);
        Focus -= new Vector2(delta.X * worldPerPixel, delta.Y * worldPerPixel / Mathf.Sin(pitch));
        Apply();
    }

    public void PanGround(Vector2 dir, float seconds)
    {
        _scriptedPan?.Kill();
        // Speed grows with zoom at 0.9 × Distance units per second, which is 54 at the default 60.
        Focus += dir * Distance * 0.9f * seconds;
        Apply();
    }

    public void PanBy(Vector2 ground)
    {
        _scriptedPan?.Kill();
        Focus += ground;
        Apply();
    }

    // Zoom to cursor: keep the cursor point fixed while zooming
    public void ZoomAt(float factor, Vector2 screenPos)
    {
        _scriptedPan?.Kill();
        // The ground point under the cursor is taken before and after the distance change, and the
        // difference is added to Focus so the cursor stays over the same spot. If either ray
        // misses the ground, the zoom keeps no shift.
        var before = ScreenToGround(screenPos);
        Distance = Mathf.Clamp(Distance * factor, MinDistance, MaxDistance);
        Apply();
        var after = ScreenToGround(screenPos);
        if (before != null && after != null)
        {
            Focus += new Vector2(before.Value.X - after.Value.X, before.Value.Z - after.Value.Z);
            Apply();
        }
    }

    public Vector3? ScreenToGround(Vector2 screenPos, float height = 0f)
    {
        var origin = Camera.ProjectRayOrigin(screenPos);
        var dir = Camera.ProjectRayNormal(screenPos);
        if (Mathf.Abs(dir.Y) < 1.0e-5f)
        {
            return null;
        }
        // Ray parameter to the plane y = height. A negative value means the plane lies behind the
        // camera, so it returns null, as for a ray parallel to the plane.
        var t = (height - origin.Y) / dir.Y;
        return t < 0 ? null : origin + dir * t;
    }

    private void Apply()
    {
        // Before _Ready there is no camera, so calls only store state until _Ready applies it.
        if (Camera == null)
        {
            return;
        }

        // Keep focus within map bounds (with small overflow)
        Focus = new Vector2(Mathf.Clamp(Focus.X, -6f, _mapSize.X + 6f), Mathf.Clamp(Focus.Y, -6f, _mapSize.Y + 6f));

        var pitch = Mathf.DegToRad(Pitch);
        var yaw = Mathf.DegToRad(Yaw);
        // The camera sits Distance from the focus along the pitch. At 60 and 56° that is about
        // 49.7 up and 33.6 back along +Z when yaw is 0, so rotating by -pitch looks back down at
        // the focus.
        var offset = new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw)) * (Distance * Mathf.Cos(pitch))
                   + Vector3.Up * (Distance * Mathf.Sin(pitch));
        Camera.Position = new Vector3(Focus.X + offset.X, offset.Y, Focus.Y + offset.Z);
        Camera.Rotation = new Vector3(-pitch, yaw, 0);
    }
}
