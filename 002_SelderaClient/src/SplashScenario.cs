using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

// Dev stand-in for the real lobby: a small map plus a handful of complete
// structures for two players, with the camera framed on them.
public static class SplashScenario
{
    public static MapLayout Layout()
    {
        var rows = new List<string>();
        // The map is 56 rows of 72 columns, where '.' is land and '~' is water.
        for (int y = 0; y < 56; y++)
        {
            var row = new char[72];
            for (int x = 0; x < 72; x++)
            {
                // Two ellipses of land in the north; every row from 30 down
                // is solid ground.
                bool land =
                    ((double)(x - 44) * (x - 44) / 140 +
                     (double)(y - 12) * (y - 12) / 30 < 1.0) ||
                    ((double)(x - 12) * (x - 12) / 60 +
                     (double)(y - 18) * (y - 18) / 14 < 1.0);
                row[x] = y >= 30 || land ? '.' : '~';
            }
            rows.Add(new string(row));
        }
        // Both points are (x, y) pairs with y of at least 30, so they fall on the solid southern
        // ground.
        return MapGenerator.FromRows(rows,
            new List<(int, int)>
            {
                (2, 49),    // west point
                (64, 31),   // and one at the east point
            });
    }

    public static void Apply(GameSession session, CameraRig rig)
    {
        // This needs at least two players in the world.
        var w = session.World;               // host[0] blue, joiner[1] pink
        var blue = w.Players[0];
        var pink = w.Players[1];
        var defs = w.Data.Units;

        // All structures sit at y of 30 or more, which is guaranteed land.
        Spawn(w, defs["fire_relay"], blue, 13, 35);
        Spawn(w, defs["pyrelance"], blue, 14, 41, Facing.East);

        Spawn(w, defs["shieldpost"], pink, 24, 41);
        Spawn(w, defs["shockbore"], pink, 30, 41, Facing.West);
        Spawn(w, defs["earth_relay"], pink, 32, 35);

        // The camera centre lies on row 41, between the east-facing pyrelance and the west-facing
        // shockbore.
        rig.SetView(18f, 0f);
        rig.CenterOn(new Vector2(23.5f, 41f));
        rig.SetDistance(31f);
    }

    // Places a structure that is already complete.
    private static void Spawn(World w, UnitDef def, Player owner, int x, int y,
                              Facing f = Facing.North)
    {
        // Setting the state after adding skips construction entirely.
        w.AddStructure(def, owner, x, y, f, 0).State = StructureState.Active;
    }
}
