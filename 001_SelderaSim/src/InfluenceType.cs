/*
 * The four elements, bracketed by Any (zero, the default) and Universal.
 */
namespace Seldera.Sim;

/// <summary>Infrastructure influence types.</summary>
public enum InfluenceType
{
    Any,
    Air,
    Water,
    Fire,
    Earth,
    Universal
}
