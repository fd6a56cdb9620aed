using Godot;
using System.Collections.Generic;

namespace Seldera.Client;

/// <summary>Articulation nodes and materials collected from a unit's model, for later
/// animation.</summary>
public sealed class UnitModel
{
    /// <summary>
    /// Root can only be set at construction. The lists have no setters and are filled in place.
    /// </summary>
    public required Node3D Root { get; init; }
    /// <summary>Turret swivel pivot, if the model has one.</summary>
    public Node3D? Turret { get; set; }
    public List<Node3D> Spinners { get; } = new();
    public List<StandardMaterial3D> GlowMaterials { get; } = new(); // drive with emission_energy
    public List<MeshInstance3D> Meshes { get; } = new();
    /// <summary>Per-door hinge node with its closed and open rotations.</summary>
    public List<(Node3D Hinge, Vector3 Closed, Vector3 Open)> Doors { get; } = new();
    public List<Node3D> Blinkers { get; } = new();
}
