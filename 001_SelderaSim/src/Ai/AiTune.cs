/*
 * Turns named AI settings into dials that can be read, set and swept by key, and builds throwaway
 * copies of the config for trying them out. Each dial's key is a section ("personality", "utility"
 * or "candidates") plus a camel-case setting name, and Resolve maps that key by reflection to an
 * owner object and its PascalCase property. Get and Set both go through Resolve, so a key that
 * names no property fails only when it is first read or written, with an ArgumentException. Clone
 * and Customized copy by a JSON round trip, so Set can change a copy without touching the config
 * the match is using.
 */
using System.Reflection;
using System.Text.Json;

namespace Seldera.Sim.Ai;

/// <summary>The .AI settings as dials, each with the range a slider or a sweep can turn it over.</summary>
public static class AiDials {
    /// <summary>
    /// Each entry gives the key, label, help text, slider minimum, maximum and step, then a flag
    /// that is true here only for settings whose help reads as on/off. The key after its first dot
    /// must match a property once its first letter is capitalized ("relayUnlockShare" -&gt;
    /// RelayUnlockShare); a typo surfaces only when Get or Set throws. Some minimums keep a dial
    /// off zero, such as reaction at 5 s and horizon at 30 s. Both "personality.nodeStake" and
    /// "candidates.nodeStake" are listed; Get reads the first as the second when a personality
    /// leaves it unset.
    /// </summary>
    public static readonly AiDial[] All = [
        new("personality.economy", "Economy", "Weight on Nodejacks and Claim Beacons", 0, 3, .1, false),
        new("personality.expansion", "Expansion", "Weight on Relays", 0, 3, .1, false),
        new("personality.aggression", "Aggression", "Weight on attacks", 0, 3, .1, false),
        new("personality.defense", "Defense", "Weight on defenders and towers", 0, 3, .1, false),
        new("personality.towers", "Towers", "Extra weight on towers (on top of defense)", 0, 3, .1, false),
        new("personality.towerFollowUpShare", "Tower follow-up", "A tower that outlasts the horizon keeps counting what it keeps off our units for up to 120 s more, at this share (0 = off)", 0, 1, .05, false),
        new("personality.antiAir", "Anti-air", "Weight on anti-air where enemy flyers can come", 0, 3, .1, false),
        new("personality.aerial", "Launchers", "Weight on launchers (flyer attacks)", 0, 3, .1, false),
        new("personality.menace", "Menace", "Weight (on top of defense) on hunting the enemy guns that are destroying our things (needs Menace share above 0)", 0, 3, .1, false),
        new("personality.coreDefense", "Core defense", "Multiplier on what our own Core is worth when defending it", 0, 3, .1, false),
        new("personality.coreHunger", "Core hunger", "Multiplier on what the enemy Core is worth as a target", 0, 3, .1, false),
        new("personality.push", "Push", "Multiplier on what each tile of Relay reach toward the enemy Core is worth", 0, 3, .1, false),
        new("personality.beacons", "Claim Beacons", "Multiplier on what a Claim Beacon is worth; each point above 1 also allows one more Beacon at a time", 0, 3, .1, false),
        new("personality.relayHunter", "Relay hunter", "Multiplier on what enemy Relays are worth for the land only they hold (needs Relay ground value above 0)", 0, 3, .1, false),
        new("personality.ground", "Ground control", "Weight on the enemy ground a unit's fire denies (needs Ground value above 0)", 0, 3, .1, false),
        new("personality.nodeStake", "Crystal stake", "A Nodejack is worth this share of the Flux left in its Arcite Crystal, to raid or to guard; above 0, enemy Nodejacks are always planned against", 0, 1.5, .05, false),
        new("personality.towerDelayShare", "Tower time credit", "A tower is also worth the time it buys: the share of a doomed unit's value per bit of the kill it delays (0 = off)", 0, 2, .1, false),
        new("personality.anticipatedThreat", "Towers ahead of time", "Towers go up in front of our units before the shooting starts, counting attackers the enemy could build at this share of their DPS (0 = only once fired on)", 0, 1, .05, false),
        new("personality.secondElementShare", "Second element share", "Share of element Relays and units aimed at the second element", 0, 1, .05, false),
        new("utility.patienceSeconds", "Patience (s)", "Saving up: a move income pays for soon is worth its score x e^(-wait / this); 0 = the old save-ratio rule", 0, 120, 5, false),
        new("utility.patienceByEfficiency", "Patience by efficiency", "A cheap move waits if it's worth less per Flux than the move being saved for", 0, 3, .1, true),
        new("utility.volleyLines", "Volleys by pellet line", "A volley's damage from the pellet lines that reach each target (point-blank, all of them)", 0, 3, .1, true),
        new("utility.fluxPrice", "Flux price", "Each Flux a move spends costs this share of the best score per Flux within reach, so moves worth much less per Flux than the best aren't made (0 = Flux is free)", 0, 1, .05, false),
        new("utility.counterSafety", "Counter safety", "A unit counts as countered quickly where the enemy could build in reach of it from outside its reach, on ground our fire doesn't cover (off = wherever enemy influence reaches)", 0, 3, .1, true),
        new("utility.onePerJob", "One move per job", "At most one move per target (or per patch of sky) each decision", 0, 3, .1, true),
        new("utility.antiAirByPower", "Anti-air by power", "Anti-air counts by the air defence a unit brings (DPS x reach x directions)", 0, 3, .1, true),
        new("utility.antiAirNeedPerLauncher", "Anti-air ceiling", "Air defence saturates at about this much anti-air per enemy launcher in reach (0 = no ceiling)", 0, 5, .25, false),
        new("utility.launcherFlight", "Launcher flight", "Launcher damage against anti-air comes from the flight: a gun on the way in fires for the whole approach, one beside or behind the target only for the last stretch (off = a flat cut wherever anti-air covers the target)", 0, 3, .1, true),
        new("utility.relayUsefulLife", "Relay useful life", "A Relay counts only the time it stands after something could be built under it", 0, 3, .1, true),
        new("utility.towerWorth", "Tower worth", "Weight on the damage a tower keeps off our units", 0, 2, .05, false),
        new("utility.towerLifeSeconds", "Tower life (s)", "Tower types compared by how long each would stand under the fire at its spot, up to this long: a tower's Flux counts against how much longer than a plain tower it lasts (0 = off: the cheapest tower wins)", 0, 1200, 60, false),
        new("utility.pushPerTile", "Push per tile", "Flux per tile a Relay brings our influence toward the enemy Core", 0, 10, .5, false),
        new("utility.reactionSeconds", "Reaction (s)", "A unit inside enemy influence is assumed countered within about this long", 5, 120, 5, false),
        new("utility.lifeHazards", "Life: both risks", "A unit's life combines the fire on its spot and being countered, instead of the sooner of the two", 0, 3, .1, true),
        new("utility.followUpShare", "Follow-up", "A unit that outlives the horizon keeps counting its damage on targets like today's for up to 120 s more, at this share (0 = off)", 0, 1, .05, false),
        new("utility.horizonSeconds", "Horizon (s)", "How far ahead a move's damage and survival are judged", 30, 300, 10, false),
        new("utility.emergencySeconds", "Emergency (s)", "When the guns on our Core would bring it down within this long, the best moves are tried on copies of the game played forward and the one that keeps the Core standing longest is made (0 = off)", 0, 300, 15, false),
        new("utility.emergencyRolloutSeconds", "Emergency look-ahead (s)", "How far each emergency rollout plays forward", 10, 120, 5, false),
        new("utility.emergencyOptions", "Emergency options", "How many moves against the guns on our Core an emergency tries", 0, 10, 1, false),
        new("utility.emergencyEverySeconds", "Emergency check (s)", "While saving, emergency rollouts run at most this often (a placement is always checked)", .5, 10, .5, false),
        new("utility.emergencyInRange", "Emergency: guns in reach", "Emergencies count every enemy gun that can reach our Core, not only those shooting it now", 0, 3, .1, true),
        new("utility.emergencyBuilding", "Emergency: guns being built", "Emergencies also count enemy guns still being built that will aim at our Core", 0, 3, .1, true),
        new("utility.emergencyPlayOn", "Emergency: both play on", "In an emergency rollout both sides keep playing (off: nobody places anything more)", 0, 3, .1, true),
        new("utility.economyCoreHorizon", "Economy vs Core time", "While enemy guns can reach our Core, crystals count only the Flux they'd pay within this many times the Core's time left (0 = off)", 0, 5, .5, false),
        new("utility.coreBlockSeconds", "Core shot block time", "A Core shot the enemy could block with a tower counts only until that tower would stand: this many seconds to react plus its build time (0 = off)", 0, 120, 5, false),
        new("utility.failedLaneSeconds", "Failed lanes (s)", "When a gun dies having dealt under half what we expected, guns near it on the same targets count only what it managed, for this long (0 = off)", 0, 600, 30, false),
        new("candidates.towersOnShotPath", "Towers on the shot path", "Towers go where the shots actually travel (line weapons fire along their axis)", 0, 3, .1, true),
        new("candidates.launcherStandoff", "Launcher standoff", "Launchers keep at least this share of their range from every enemy structure (0 = off)", 0, 1, .05, false),
        new("candidates.lineSpots", "Line weapon spots", "Line and cross weapons are tried at this many distances along each axis, and a tile to either side (0 = two)", 0, 10, 1, false),
        new("candidates.towerSponges", "Flyer sponges", "Towers are also tried where they'd be the nearest thing to an enemy launcher, to take its flyers", 0, 3, .1, true),
        new("candidates.towerSpongeSeconds", "Sponge window (s)", "How long a flyer sponge counts the flyers it takes, at most (the launcher's life under our fire if shorter; 0 = the horizon)", 0, 600, 30, false),
        new("candidates.ourFireByLife", "Our fire by life", "Our guns' fire on a target counts only for as long as each gun lasts", 0, 3, .1, true),
        new("candidates.towerByGunLife", "Towers: guns' life", "A tower judges the fire on what it protects only while the enemy guns last under our fire", 0, 3, .1, true),
        new("candidates.planBlockers", "Aim past towers being built", "What a new gun would hit counts enemy towers still being built as in the way", 0, 3, .1, true),
        new("candidates.menaceShare", "Menace share", "An enemy gun is also worth this share of what it's destroying of ours (0 = off)", 0, 3, .1, false),
        new("candidates.relayUnlockShare", "Relay unlocks", "A Relay is worth this share of the best attack only it makes placeable, beyond what we can do there now (0 = off)", 0, 2, .1, false),
        new("candidates.relayUnlockRelays", "Relay unlock spots", "How many of the best Relay spots are checked for what they unlock", 1, 24, 1, false),
        new("candidates.relayChainShare", "Relay chains", "A Relay is also worth this share of the free crystals one more Relay beyond it would reach, so Relays chain toward far crystal clumps (0 = off)", 0, 2, .1, false),
        new("candidates.relayRouteShare", "Relay routes", "Plans a way to enemy Nodejacks, Relays and Beacons it has no safe land to attack from yet: up to 3 Relays over land, round lakes and away from enemy guns. The first Relay of a route is worth this share of the target, split over the Relays it takes (0 = off)", 0, 2, .1, false),
        new("candidates.relayRouteThreat", "Route threat (HP/s)", "Relay routes: land under more enemy fire than this (damage per second) doesn't count, as a way through or as ground to attack from. Lower = more cautious routes", 0, 200, 5, false),
        new("candidates.antiAirMenace", "Anti-air menace", "Enemy anti-air is worth this share of what our flyers fail to deliver because of it (0 = off)", 0, 2, .1, false),
        new("candidates.towerMenace", "Tower menace", "An enemy tower is worth this share of what our guns shooting it would deal elsewhere without it (0 = off)", 0, 2, .1, false),
        new("candidates.ownCoreValue", "Own Core worth", "Flux our Core is worth when defending it (0 = the evaluation's Core worth)", 0, 5000, 100, false),
        new("candidates.relayGroundValue", "Relay ground value", "An enemy Relay is also worth this much Flux per tile of land only it holds (0 = off)", 0, 1, .025, false),
        new("candidates.relayCoreGround", "Relay ground near our Core", "An enemy Relay is also worth this much Flux per tile of land only it holds within gun range of our Core (0 = off)", 0, 2, .05, false),
        new("candidates.groundValue", "Ground value", "A combat unit is also worth this much Flux per tile of enemy ground its fire denies, for as long as it lasts (0 = off)", 0, 2, .05, false),
        new("candidates.groundFadeTiles", "Ground reach (tiles)", "Ground this far beyond the enemy's influence still counts as theirs to build on, fading out", 0, 40, 2, false),
        new("candidates.groundThreat", "Ground threat weight", "Ground from which an enemy attacker could hit our structures counts this much extra", 0, 10, .5, false),
        new("candidates.relayOpenValue", "Relay open value", "A Relay is worth this much Flux per tile of front land where it makes more unit types placeable", 0, .2, .005, false),
        new("candidates.relayCoreDefense", "Relay: Core defence", "A Relay is also worth this share of what the guns on our Core are destroying, for the land near them it opens to our units (0 = off)", 0, 3, .1, false),
        new("candidates.beaconContestTiles", "Beacon contest (tiles)", "A Claim Beacon counts land the enemy could reach, fading over this many tiles beyond its edge (0 = all land)", 0, 80, 4, false),
        new("candidates.nodeStake", "Crystal stake (all)", "Crystal stake for personalities that don't set their own", 0, 1.5, .05, false),
    ];

    /// <summary>The dial with this key ("utility.horizonSeconds", "candidates.relayChainShare", "personality.economy"), or null.</summary>
    public static AiDial Find(string key) => All.FirstOrDefault(d => d.Key == key);

    /// <summary>Reads a dial off <paramref name="p"/>, in the dial's own units (Booleans are 0 or 1). A personality setting that isn't set
    /// reads as the shared setting it stands in for.</summary>
    public static double Get(AiConfig cfg, Personality p, AiDial dial) {
        // Works out which object holds the value: the personality for "personality.*" keys, or the
        // shared Utility or Candidates section for the others.
        var (owner, property) = Resolve(cfg, p, dial);
        // Only a nullable personality setting that is unset comes back null here. Five of those
        // stand in for a shared setting and read its value, so "personality.towerFollowUpShare"
        // unset reads cfg.Utility.FollowUpShare. Any other null reads as 0.
        object raw = property.GetValue(owner) ?? dial.Key switch {
            "personality.nodeStake" => cfg.Candidates.NodeStake,
            "personality.anticipatedThreat" => cfg.Candidates.AnticipatedThreat,
            "personality.secondElementShare" => cfg.Utility.SecondElementShare,
            "personality.towerFollowUpShare" => cfg.Utility.FollowUpShare,
            "personality.towerDelayShare" => cfg.Candidates.TowerDelayShare,
            _ => 0d,
        };
        return raw switch {
            bool b => b ? 1 : 0,
            int i => i,
            double d => d,
            _ => Convert.ToDouble(raw),
        };
    }

    /// <summary>Sets <paramref name="p"/>'s value for this dial. <paramref name="p"/> and <paramref name="dial"/> must come from the same
    /// <paramref name="cfg"/>. "candidates.menaceByDps.HE" sets one entry of a per-unit table. A number rounds for the Booleans (1 is on)
    /// and an integer setting; the rest take the dial as is.</summary>
    public static void Set(AiConfig cfg, Personality p, AiDial dial, double value) {
        // A three-part key names one entry of a per-unit table rather than a property.
        // "candidates.menaceByDps.HE" splits into section "candidates", setting "menaceByDps" and
        // entry "HE".
        string[] parts = dial.Key.Split('.');
        // Any other part count falls through to Resolve below. It would look up everything after
        // the first dot as one property name, so a four-part key throws there.
        if (parts is [string section, string setting, string entry]) {
            // A two-part dial is built only to find the table property. Resolve reads no more than
            // its key and section, so the range numbers passed here have no effect.
            var (tableOwner, tableProperty) = Resolve(cfg, p, new AiDial(section + "." + setting, dial.Label, dial.Help, 0, 3, .1, false));
            // The property must be a Dictionary<string, double>. A setting of any other type, or a
            // null table, stops here with an ArgumentException rather than being written.
            Dictionary<string, double> table = tableProperty.GetValue(tableOwner) as Dictionary<string, double>
                ?? throw new ArgumentException($"'{section}.{setting}' is not a per-unit table");
            // Table entries take the value as given, unrounded, and a missing entry is added
            // rather than rejected.
            table[entry] = value;
            // Returns early so the three-part key never reaches Resolve, which would look up
            // "menaceByDps.HE" as a property name and throw.
            return;
        }
        (object owner, PropertyInfo property) = Resolve(cfg, p, dial);
        // Unwraps int?, bool? and double? so a nullable personality override converts the same way
        // as its plain shared counterpart.
        Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        // Booleans switch on at .5 and above, so 0.49 -> false and 0.5 -> true. Integers use
        // Math.Round's default round-half-to-even, so 2.5 -> 2 and 3.5 -> 4. Every other type is
        // given the double itself.
        object converted = type == typeof(bool) ? value >= .5 : type == typeof(int) ? (object)(int)Math.Round(value) : value;
        // The value is written on the object Resolve returned. If p belongs to a different config
        // than cfg, personality dials change p while the other sections change cfg.
        property.SetValue(owner, converted);
    }

    /// <summary>"utility.horizonSeconds" -> (cfg.Utility, its HorizonSeconds property); "personality.economy" -> (p, p.Economy).</summary>
    static (object Owner, PropertyInfo Property) Resolve(AiConfig cfg, Personality p, AiDial dial) {
        // The owner picks which object the property is looked up on. A section outside these three
        // throws before any property lookup.
        object owner = dial.Section switch {
            "personality" => p,
            "utility" => cfg.Utility,
            // candidates.relayUnlockShare -> cfg.Candidates.RelayUnlockShare, candidates.planBlockers -> cfg.Candidates.PlanBlockers.
            "candidates" => cfg.Candidates,
            _ => throw new ArgumentException($"Unknown dial section in '{dial.Key}'"),
        };
        // Keeps everything after the first dot: "utility.horizonSeconds" -> "horizonSeconds". With
        // no dot, IndexOf returns -1 and the whole key is kept.
        string name = dial.Key[(dial.Key.IndexOf('.') + 1)..];
        // Capitalizes only the first letter to match the PascalCase property, "horizonSeconds" ->
        // "HorizonSeconds". An unmatched name throws rather than returning null, so callers never
        // handle a missing property.
        return (owner, owner.GetType().GetProperty(char.ToUpperInvariant(name[0]) + name[1..]) ?? throw new ArgumentException($"Unknown AI setting '{dial.Key}'"));
    }

    /// <summary>A copy of the whole config, so a preview or test can change a setting without it reaching the running match.</summary>
    public static AiConfig Clone(AiConfig cfg) =>
        GameData.Parse<AiConfig>(JsonSerializer.Serialize(cfg, GameData.JsonOptions), "ai settings");

    /// <summary>A new personality built from <paramref name="from"/> with <paramref name="values"/> on top (empty set = an exact copy under
    /// the new name): good for building a custom personality programmatically, or testing one before it's saved.</summary>
    public static AiConfig Customized(AiConfig cfg, string name, IReadOnlyDictionary<string, double> values, string from = "balanced") {
        // Changes go on a JSON round-trip copy, so the cfg passed in is left untouched. Only what
        // the serializer options write survives into the copy.
        var copy = Clone(cfg);
        // The base personality is looked up in the copy and then cloned again, so the new
        // personality's edits can't leak into the copy's own "from" entry. An unknown "from" name
        // starts from a default Personality instead of failing.
        Personality personality = Clone(copy.Utility.Personalities.TryGetValue(from, out var source) ? source : new Personality());
        // Keys Find doesn't know are skipped silently, three-part table keys among them, since no
        // listed dial has three parts. Set is called with the copy, so personality and
        // shared-section dials both change this copy. A shared-section dial therefore changes that
        // setting for every personality in the copy, not only the new one.
        foreach ((string key, double value) in values)
            if (Find(key) is { } dial)
                Set(copy, personality, dial, value);
        // Overwrites any personality already under this name in the copy. When name equals from,
        // the edited clone replaces its own source.
        copy.Utility.Personalities[name] = personality;
        // Returns the whole copied config rather than just the personality, so it carries any
        // shared-section changes made above.
        return copy;
    }

    /// <summary>
    /// Deep-copies one personality the same way Clone copies a config. The result shares no objects
    /// with p, so setting values on it leaves p unchanged.
    /// </summary>
    static Personality Clone(Personality p) => GameData.Parse<Personality>(JsonSerializer.Serialize(p, GameData.JsonOptions), "personality");
}
