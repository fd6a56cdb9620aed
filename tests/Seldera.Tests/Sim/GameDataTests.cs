/*
 * Loads GameData from small inline JSON and checks how ratings are converted through the balance
 * scales. It also checks that malformed unit files are rejected with an InvalidDataException whose
 * message names the fault.
 */
using Seldera.Sim;

namespace Seldera.Tests.Sim;

public class GameDataTests
{
    /// <summary>
    /// The scales turn ratings into game values: cost × 10 gives flux, and hp × 100 gives hit
    /// points.
    /// </summary>
    const string Balance = """{ "scales": { "fluxPerCost": 10, "hpPerPoint": 100 }, "map": { "nodeSize": 2 } }""";
    const string Units = """
        {
          // comments and trailing commas are allowed
          "units": [
            { "id": "core", "category": "Core", "cost": 0, "hp": 20 },
            { "id": "ashdrop_rack", "category": "Elemental", "element": "Fire", "cost": 3, "hp": 2,
              "weapon": { "mode": "Launcher", "flyer": "ashwing" } },
          ],
          "flyers": [ { "id": "ashwing", "behavior": "Ashwing", "hp": 1 } ]
        }
        """;

    [Fact]
    public void LoadsWellFormedTextAndConvertsRatings()
    {
        var data = GameData.Load(Balance, Units);
        Assert.Equal("core", data.CoreDef.Id);
        Assert.Same(data.Units["ashdrop_rack"], data.UnitList[1]);
        // ashdrop_rack has cost 3, so 3 × 10 = 30 flux.
        Assert.Equal(30, data.CostOf(data.Units["ashdrop_rack"]));
        // The core has hp 20, so 20 × 100 = 2000.
        Assert.Equal(2000, data.MaxHp(data.CoreDef));
        Assert.Equal(FlyerBehavior.Ashwing, data.Flyers["ashwing"].Behavior);
    }

    [Theory]
    [InlineData("""{ "units": [ { "id": "core", "category": "Core" } ], """, "units.json")]
    [InlineData("""{ "units": [ { "id": "core", "category": "Core" }, { "id": "core", "category": "Core" } ] }""", "'core' appears twice")]
    [InlineData("""{ "units": [ { "id": "wall", "category": "Common" } ] }""", "exactly one Core")]
    [InlineData("""{ "units": [ { "id": "core", "category": "Core" }, { "id": "rack", "category": "Common", "weapon": { "flyer": "nothing" } } ] }""", "unknown flyer 'nothing'")]
    [InlineData("""{ "units": [ { "id": "core", "category": "Core" }, { "id": "rack", "category": "Common", "weapon": { "mode": "Launcher" } } ] }""", "launcher 'rack' names no flyer")]
    [InlineData("""{ "units": [ { "id": "core", "category": "Kernel" } ] }""", "units.json")]
    public void MalformedTextIsRefusedNamingTheFault(string units, string expected)
    {
        var e = Assert.Throws<InvalidDataException>(() => GameData.Load(Balance, units));
        Assert.Contains(expected, e.Message);
    }
}
