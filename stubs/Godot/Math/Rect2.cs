// Stand-in for the Godot engine API (not the engine): Rect2, the members the Seldera client calls.
namespace Godot;

public struct Rect2
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + by * 2, Size.Y + by * 2);

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
}
