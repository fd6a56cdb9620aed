/*
 * Four elements; a default-initialized Element is Air, the zero value.
 */
namespace Seldera.Sim;

public enum Element
{
    Air,
    Water,
    Fire,
    Earth
}
