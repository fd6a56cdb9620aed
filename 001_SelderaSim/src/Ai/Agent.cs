using System;
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim.Ai;

/// Settings an agent is created with.
public sealed class AgentOptions
{
    public ulong Seed { get; set; } = 1;
    /// Which element classes this bot develops.
    public List<Element> Elements { get; set; } = new List<Element>();
    /// Caps how many elements the bot develops; null means no cap.
    public int? MaxElements { get; set; }
    public AiConfig Config { get; set; } = new AiConfig();
}

/// The choices offered for an opponent's element claim, named the way the engine's elements are.
public static class Agents
{
    public static IEnumerable<string> ElementChoices()
    {
        // Yields "random", then every ordered pair of distinct elements, then each element alone.
        // With 4 elements that is 1 + 12 + 4 = 17 choices.
        var all = Enum.GetValues<Element>();
        yield return "random";
        for (int i = 0; i < all.Length; i++)
            for (int j = 0; j < all.Length; j++)
                if (j != i) yield return all[i] + "+" + all[j];
        foreach (var e in all) yield return e.ToString();
    }

    /// "random" or an empty choice means null; otherwise "+"-separated names from Element.
    public static List<Element> ParseElements(string choice)
    {
        // Element names are case-insensitive, and an unknown name throws ArgumentException.
        if (choice == "" || choice.Equals("random", StringComparison.OrdinalIgnoreCase)) return null;
        return choice.Split('+').Select(e =>
            Enum.TryParse<Element>(e, true, out var element) ? element : throw new ArgumentException($"Unknown element '{e}'")).ToList();
    }

    public static string ElementChoiceLabel(string choice)
    {
        var elements = ParseElements(choice);
        // Order is kept, so "A+B" reads "A, then B".
        return elements == null ? "Random elements"
            : elements.Count == 1 ? $"{elements[0]} only"
            : string.Join(", then ", elements);
    }

    /// The bot spec for every preset - every personality combined with every difficulty.
    public static IEnumerable<string> UtilitySpecs(AiConfig cfg) =>
        cfg.Utility.Personalities.Keys.SelectMany(p =>
            cfg.Utility.Difficulties.Keys.Select(d => "utility:" + p + ":" + d));

    /// A preset's config string collapsed back into a lobby preset name.
    public static string PresetLabel(string spec) =>
        DisplayName(spec).Replace("Computer (", "").TrimEnd(')').Replace(", ", " · ");

    /// `spec` is the utility config string - utility:personality[:difficulty] - or idle / random / search.
    /// An optional fourth segment names the elements the bot develops.
    public static string DisplayName(string spec)
    {
        var p = spec.Split(':');
        // Specs that are not utility specs are shown verbatim.
        if (p[0] != "utility") return "Computer (" + spec + ")";
        string personality = p.Length > 1 && p[1] != "" ? p[1] : "balanced";
        string difficulty = p.Length > 2 && p[2] != "" ? p[2] : "advanced";
        var elements = p.Length > 3 ? ParseElements(p[3]) : null;
        return elements == null ? $"Computer ({personality}, {difficulty})"
            : $"Computer ({personality}, {difficulty}, {string.Join("+", elements)})";
    }

    /// The names that work on their own. A utility bot also takes a difficulty - "utility:random:advanced" -
    /// which is why this is a list rather than exactly the strings Create accepts.
    public static readonly string[] Names = { "idle", "random", "utility[:personality[:difficulty[:elements]]]", "search" };

    static AgentOptions WithElements(AgentOptions o, string choice)
    {
        var elements = ParseElements(choice);
        if (elements == null) return o;
        // Builds new options rather than changing the caller's. The cap is set to the listed
        // count.
        return new AgentOptions
        {
            Seed = o.Seed,
            Config = o.Config,
            Elements = elements,
            MaxElements = elements.Count
        };
    }

    public static IAgent Create(string name, AgentOptions o)
    {
        // Lowercasing makes agent names case-insensitive.
        var p = name.ToLowerInvariant().Split(':');
        return p[0] switch
        {
            "idle" => new IdleAgent(),
            "random" => new RandomAgent(o),
            // utility[:personality[:difficulty[:elements]]] - the fourth segment overrides the requested element lines
            "utility" => new UtilityAgent(WithElements(o, p.Length > 3 ? p[3] : ""),
                p.Length > 1 && p[1] != "" ? p[1] : "balanced", p.Length > 2 && p[2] != "" ? p[2] : "advanced"),
            "search" => new SearchAgent(o),
            _ => throw new ArgumentException($"Unknown agent '{name}' (known: {string.Join(", ", Names)})")
        };
    }
}
