/*
 * Reasons a placement attempt is refused, from elimination to scenario restrictions.
 */
namespace Seldera.Sim;

public enum PlaceError
{
    Eliminated,
    NotAvailable,
    OutOfBounds,
    NotOnLand,
    NeedsResourceNode,
    NodeTaken,
    OnResourceNode,
    Occupied,
    Rubble,
    EnemyIsland,
    MissingInfluence,
    InsufficientFlux,
    ScenarioRestricted
}
