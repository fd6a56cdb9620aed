/*
 * A fixed palette that maps game values to display colors: player slots, elements and influence
 * types, crystal nodes by richness, plus terrain, metal, validity and panel and text shades.
 * Lookups wrap or clamp their index and send unmatched values to Neutral, so any input yields a
 * color. CrystalTier computes a tier that Crystal and CrystalGlow then turn into a color.
 */
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

public static class Palette
{
    // 6 high-contrast player colors; a player's color index picks from these.
    public static readonly Color[] Players =
    {
        new("3d8bff"), new("ff3d5a"), new("ffd23d"), new("b45cff"),
        new("f2f2f2"), new("ff8fd0"),
    };

    /// <summary>
    /// The double modulo keeps negative indices in range: -1 gives ((-1 % 6) + 6) % 6 = 5, the last
    /// entry, while 7 wraps to 1.
    /// </summary>
    public static Color Player(int colorIndex) =>
        Players[((colorIndex % Players.Length) + Players.Length) % Players.Length];

    public static readonly Color Neutral = new("cfe6ff");
    public static readonly Color Air = new("bfefff");
    public static readonly Color Water = new("2ee6c8");
    public static readonly Color Fire = new("ff8a2a");
    public static readonly Color Earth = new("7be04a");

    /// <summary>
    /// A null element, or any value not listed, falls through to Neutral.
    /// </summary>
    public static Color ElementColor(Element? e) => e switch
    {
        Element.Air => Air,
        Element.Water => Water,
        Element.Fire => Fire,
        Element.Earth => Earth,
        _ => Neutral,
    };

    public static Color InfluenceColor(InfluenceType t) => t switch
    {
        InfluenceType.Air => Air,
        InfluenceType.Water => Water,
        InfluenceType.Fire => Fire,
        InfluenceType.Earth => Earth,
        _ => Neutral,
    };

    // A node's stock relative to the standard amount picks its tier:
    // tier 0 standard, 1 rich, 2 vein.
    public static int CrystalTier(ResourceNode n, GameData data)
    {
        double baseAmount = data.Balance.Economy.NodeAmount;
        // A zero or negative standard amount would break the ratio, so such nodes count as
        // standard with k = 1.
        double k = baseAmount > 0 ? n.Initial / baseAmount : 1;
        // The 1e-9 tolerance absorbs rounding: k = 1.5 gives tier 2, k = 1.2 gives tier 1, and k =
        // 1.0 stays tier 0 because the rich test is strict.
        return k >= 1.5 - 1e-9 ? 2 : k > 1 + 1e-9 ? 1 : 0;
    }

    private static readonly Color[] CrystalTiers =
    {
        new("8fe9ff"), new("6cf0cf"), new("e4eef2"),    // standard, rich, vein
    };

    private static readonly Color[] CrystalTierGlows =
    {
        new("7fdfff"), new("52e6bd"), new("d2e2e8"),
    };

    /// <summary>
    /// Out-of-range tiers clamp, so -1 maps to standard and 5 to vein.
    /// </summary>
    public static Color Crystal(int tier) =>
        CrystalTiers[System.Math.Clamp(tier, 0, CrystalTiers.Length - 1)];

    public static Color CrystalGlow(int tier) =>
        CrystalTierGlows[System.Math.Clamp(tier, 0, CrystalTierGlows.Length - 1)];

    // Terrain — earthy and muted, leaving the player colors to the eye.
    public static readonly Color LandTop = new("3b4249");
    public static readonly Color LandTopAlt = new("343b42");
    public static readonly Color Cliff = new("23282e");
    public static readonly Color Water0 = new("070d14");
    public static readonly Color Water1 = new("0d1a26");

    public static readonly Color MetalDark = new("2b2f35");
    public static readonly Color MetalMid = new("4a5058");
    public static readonly Color MetalLight = new("7d848c");

    public static readonly Color Valid = new(0.35f, 0.95f, 0.55f);
    public static readonly Color Invalid = new(1.0f, 0.3f, 0.3f);

    public static readonly Color PanelBg = new("14181d");
    public static readonly Color PanelBg2 = new("1c2228");
    public static readonly Color Text = new("dfe6ee");
    public static readonly Color TextDim = new("8a96a3");
    public static readonly Color Flux = new("9be8ff");
}
