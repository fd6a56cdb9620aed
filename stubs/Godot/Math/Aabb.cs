// Stand-in for the Godot engine API (not the engine): Aabb, the members the Seldera client calls.
namespace Godot;

public struct Aabb
{
    public Vector3 Position { readonly get; set; }
    public Vector3 Size { readonly get; set; }

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
}
