// Stand-in for the Godot engine API (not the engine): Node3D and Camera3D, the members the Seldera client calls. The
// transform is real (position, YXZ Euler rotation, scale, composed through Node3D parents), and so is the camera's
// perspective projection (vertical Fov, -Z forward); nothing is rendered.
using System;

namespace Godot;

public partial class Node3D : Node
{
    public Vector3 Position { get; set; }
    public bool Visible { get; set; } = true;

    public Vector3 Rotation { get; set; }
    public Vector3 Scale { get; set; } = Vector3.One;

    public Vector3 RotationDegrees
    {
        get => Rotation * (180f / Mathf.Pi);
        set => Rotation = value * (Mathf.Pi / 180f);
    }

    public Basis Basis
    {
        get => Basis.FromEuler(Rotation).ScaledLocal(Scale);
        set { Scale = value.Scale; Rotation = value.Orthonormalized().GetEuler(); }
    }

    public Quaternion Quaternion
    {
        get => Quaternion.FromEuler(Rotation);
        set => Rotation = new Basis(value).GetEuler();
    }

    /// <summary>Rotates about the parent's Y axis: with YXZ Euler angles that adds to the yaw.</summary>
    public void RotateY(float angle) => Rotation += new Vector3(0, angle, 0);

    /// <summary>The basis and origin in world space, through the chain of Node3D parents.</summary>
    internal (Basis Basis, Vector3 Origin) GlobalXform()
    {
        var (b, o) = (Basis, Position);
        if (GetParent() is not Node3D parent) return (b, o);
        var (pb, po) = parent.GlobalXform();
        return (pb * b, po + pb * o);
    }
}

public partial class Camera3D : Node3D
{
    public bool Current { get; set; }
    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    /// <summary>Where a world point lands on the viewport, in pixels.</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var (b, o) = CameraXform();
        var local = b.Transposed() * (worldPoint - o);
        var size = ViewportSize();
        float f = 1f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f), w = -local.Z;
        float ndcX = local.X * f / (size.X / size.Y) / w, ndcY = local.Y * f / w;
        return new Vector2((ndcX * 0.5f + 0.5f) * size.X, (-ndcY * 0.5f + 0.5f) * size.Y);
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => CameraXform().Origin;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        var size = ViewportSize();
        float halfH = Near * MathF.Tan(Mathf.DegToRad(Fov) * 0.5f), halfW = halfH * size.X / size.Y;
        var ray = new Vector3((screenPoint.X / size.X * 2f - 1f) * halfW, ((1f - screenPoint.Y / size.Y) * 2f - 1f) * halfH, -Near);
        return (CameraXform().Basis * ray.Normalized()).Normalized();
    }

    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var (b, o) = GlobalXform();
        var eyeDir = b.Z.Normalized() * -1f;
        return eyeDir.Dot(worldPoint - o) < Near;
    }

    private (Basis Basis, Vector3 Origin) CameraXform()
    {
        var (b, o) = GlobalXform();
        return (b.Orthonormalized(), o);
    }

    private Vector2 ViewportSize() => GetViewport().GetVisibleRect().Size;
}
