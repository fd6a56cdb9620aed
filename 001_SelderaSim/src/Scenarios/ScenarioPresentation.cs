using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim.Scenarios;

/// <summary>A mission's or a campaign's comms cast and conversations.</summary>
public sealed class ScenarioPresentation
{
    public Dictionary<string, ScenarioCharacter> Characters { get; set; } = new();
    public Dictionary<string, ScenarioConversation> Dialogues { get; set; } = new();
    /// <summary>Conversation played when the mission starts.</summary>
    public string? Opening { get; set; }
    /// <summary>Conversation played when the mission ends.</summary>
    public string? Debrief { get; set; }
    /// <summary>Conversations chained onto the debrief's lines.</summary>
    public List<string> AfterDebrief { get; set; } = new();
    /// <summary>Shown in place of the mission title; empty uses the title.</summary>
    public string Identifier { get; set; } = "";
    public string Location { get; set; } = "";
    public string Premise { get; set; } = "";
    /// <summary>Section a won mission hands the player on to, if any.</summary>
    public string? HandoffSection { get; set; }
}

/// <summary>A speaker.</summary>
public sealed class ScenarioCharacter
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>HTML colour of the speaker's name and portrait frame.</summary>
    public string Color { get; set; } = "";
}

/// <summary>A scene: how it plays, and its lines.</summary>
public sealed class ScenarioConversation
{
    public ScenarioCommsMode Mode { get; set; }
    public string Title { get; set; } = "";
    /// <summary>Structure tag to highlight while it plays.</summary>
    public string? Select { get; set; }
    public ScenarioPoint? Focus { get; set; }
    /// <summary>Scenes sharing a group rotate their alternates together; null is no group.</summary>
    public string? RepeatGroup { get; set; }
    /// <summary>Alternates played on later plays of this scene.</summary>
    public List<string> RepeatConversations { get; set; } = new();
    public List<ScenarioDialogueLine> Lines { get; set; } = new();
}

/// <summary>A campaign section reaching a number of completed chains.</summary>
public sealed class ScenarioMilestone
{
    public string Section { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>One spoken line, with the campaign conditions under which it is said.</summary>
public sealed class ScenarioDialogueLine
{
    public string Speaker { get; set; } = "";
    /// <summary>"{callsign}" is replaced by the player's callsign.</summary>
    public string Text { get; set; } = "";
    public string? Expression { get; set; }
    public ScenarioPoint? Focus { get; set; }
    public string? Select { get; set; }
    public List<string> SetFlags { get; set; } = new();
    public List<string> IfCompleted { get; set; } = new();
    public List<string> UnlessCompleted { get; set; } = new();
    public List<string> IfFacts { get; set; } = new();
    public List<string> UnlessFacts { get; set; } = new();
    public List<string> IfFlags { get; set; } = new();
    public List<string> UnlessFlags { get; set; } = new();
    public List<string> IfChains { get; set; } = new();
    public List<string> UnlessChains { get; set; } = new();
    public int? MinBranches { get; set; }
    public int? MaxBranches { get; set; }
    /// <summary>Section whose completed chains MinBranches and MaxBranches count.</summary>
    public string? BranchSection { get; set; }
    /// <summary>Said only where the caller reports this milestone reached.</summary>
    public ScenarioMilestone? OnReaching { get; set; }

    /// <summary>
    /// True when every condition of the line holds. Without a campaign, facts, chains and
    /// branch counts are unmet when the line asks for them.
    /// </summary>
    public bool Says(IReadOnlySet<string> completed, Func<ScenarioMilestone, bool>? reached,
        CampaignManifest? campaign, IReadOnlySet<string> flags)
    {
        if (!IfCompleted.All(completed.Contains) || UnlessCompleted.Any(completed.Contains)) return false;
        if (!IfFlags.All(flags.Contains) || UnlessFlags.Any(flags.Contains)) return false;
        if (OnReaching is { } milestone && reached?.Invoke(milestone) != true) return false;
        if (campaign is null)
            return IfFacts.Count == 0 && IfChains.Count == 0 && MinBranches is null && MaxBranches is null;
        bool Chain(string id) => campaign.Chains.FirstOrDefault(c => c.Id == id) is { } chain
            && campaign.ChainComplete(chain, completed);
        if (!IfFacts.All(f => campaign.HasFact(f, completed)) || UnlessFacts.Any(f => campaign.HasFact(f, completed))) return false;
        if (!IfChains.All(Chain) || UnlessChains.Any(Chain)) return false;
        if (MinBranches is null && MaxBranches is null) return true;
        var branches = campaign.CompletedBranches(BranchSection ?? "", completed);
        return branches >= (MinBranches ?? 0) && branches <= (MaxBranches ?? int.MaxValue);
    }
}

/// <summary>One entry of the comms log.</summary>
public sealed record ScenarioLogEntry(double Time, string Heading, string Text, string Speaker);

/// <summary>A marker on the map, and when it expires (+∞ for never).</summary>
public sealed record ScenarioMarkerState(ScenarioMarker Definition, double ExpiresAt);

/// <summary>A conversation that a scenario action asked to play.</summary>
public sealed record ScenarioCommsCue(double Time, string Conversation);
