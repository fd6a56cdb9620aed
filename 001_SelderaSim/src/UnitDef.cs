using System.Collections.Generic;

namespace Seldera.Sim;

/// <summary>One definition per unit *kind* (cost, element, category).</summary>
public sealed class UnitDef
{
    /// <summary>
    /// Defaults to empty; nothing here checks that Id is set or unique.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public UnitCategory Category { get; set; }
    public Element? Element { get; set; }     // null for Common
    public InfraRole Role { get; set; }
    public double Cost { get; set; }          // Cost rating; GameData.CostOf gives the Flux
    public double Hp { get; set; }
    public bool Rotatable { get; set; }
    public bool IsTower { get; set; }
    public bool ImmuneToAerial { get; set; }
    public bool DirectionalShield { get; set; }
    public double RegenPerSecond { get; set; }
    public double InfluenceRange { get; set; }   // tiles; projectors/towers only
    /// <summary>
    /// Null when the unit has no attack definition.
    /// </summary>
    public WeaponDef? Weapon { get; set; }
    public List<InfluenceType> Requires { get; set; } = new();
    /// <summary>Build time in seconds.</summary>
    public double BuildSeconds { get; set; } = 12;
    public string Purpose { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>Footprint edge in tiles.</summary>
    public int Footprint { get; set; } = 3;
}
