/*
 * Holds a campaign's layout and answers progress questions from a set of completed mission ids; it
 * keeps no progress state of its own. Load only parses the JSON, and Validate must run after it,
 * because Validate is what rejects unknown ids that later lookups such as ChainOpen and Waiting
 * resolve with First, which throws when nothing matches. IsOpen combines three gates: the chain's
 * requirements, its order, and the mission's own requirements. Waiting lists whatever fails those
 * same gates. OpenedBy and ReachedIntermissions compare the completed set before and after one
 * mission is added.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seldera.Sim.Scenarios;

public sealed class CampaignManifest
{
    /// <summary>
    /// Counts the chains in the section whose missions are all in completed; an unknown section
    /// gives 0. Example: chains A(m1,m2) and B(m3) with completed {m1,m3} gives 1, since only B is
    /// whole.
    /// </summary>
    public int CompletedBranches(string section, IReadOnlySet<string> completed)
    {
        CampaignSection? value = Sections.FirstOrDefault(s => s.Id == section);
        return value is null ? 0 : value.Chains.Count(chain => ChainComplete(chain, completed));
    }

    /// <summary>
    /// An unknown fact is false, and a null Minimum means every listed mission. Example: missions
    /// [a,b,c] with Minimum 2 and completed {a,c} gives 2 &gt;= 2, so true.
    /// </summary>
    public bool HasFact(string fact, IReadOnlySet<string> completed)
    {
        if (!Facts.TryGetValue(fact, out CampaignFact? value))
            return false;
        int required = value.Minimum ?? value.Missions.Count;
        return value.Missions.Count(completed.Contains) >= required;
    }

    /// <summary>
    /// Yields only the intermissions whose threshold is crossed by this mission: the branch count
    /// is below Count before it and at least Count after. If the mission is already in before, the
    /// two sets are equal and nothing is reached. The Where is lazy, so before is read again when
    /// the result is enumerated.
    /// </summary>
    public IEnumerable<CampaignIntermission> ReachedIntermissions(
        string mission,
        IReadOnlySet<string> before)
    {
        System.Collections.Generic.HashSet<string> after = before.Append(mission).ToHashSet();
        return Intermissions.Where(i =>
            CompletedBranches(i.Section, before) < i.Count &&
            CompletedBranches(i.Section, after) >= i.Count);
    }

    /// <summary>
    /// Checks a presentation's dialogue against the manifest: repeated conversation ids must exist
    /// in the same presentation, and a repeat group may be null but not blank.
    /// </summary>
    public void ValidatePresentation(ScenarioPresentation presentation)
    {
        if (presentation.Dialogues.Values.SelectMany(c => c.RepeatConversations).Any(id =>
            !presentation.Dialogues.ContainsKey(id)))
            throw new System.IO.InvalidDataException("Unknown repeated conversation.");
        if (presentation.Dialogues.Values.Any(c =>
            c.RepeatGroup is not null && string.IsNullOrWhiteSpace(c.RepeatGroup)))
            throw new System.IO.InvalidDataException("A repeat group needs a name.");
        // Every line condition must name a known mission, fact, flag or chain. Branch bounds must
        // be non-negative with Max at least Min, and when either bound is set the BranchSection
        // must exist. Null bounds pass these comparisons, because lifted comparisons with null are
        // false. OnReaching needs a positive count and a known section.
        foreach (ScenarioDialogueLine line in presentation.Dialogues.Values.SelectMany(
            c => c.Lines))
        {
            if (line.IfCompleted.Concat(line.UnlessCompleted).Any(id =>
                    Mission(id) is null) ||
                line.IfFacts.Concat(line.UnlessFacts).Any(id =>
                    !Facts.ContainsKey(id)) ||
                line.IfFlags.Concat(line.UnlessFlags).Concat(line.SetFlags).Any(id =>
                    !Flags.Contains(id)) ||
                line.IfChains.Concat(line.UnlessChains).Any(id =>
                    Chains.All(c => c.Id != id)) ||
                line.MinBranches < 0 || line.MaxBranches < 0 ||
                line.MaxBranches < line.MinBranches ||
                ((line.MinBranches is not null || line.MaxBranches is not null) &&
                    Sections.All(s => s.Id != line.BranchSection)) ||
                line.OnReaching is { } reached &&
                    (reached.Count <= 0 || Sections.All(s => s.Id != reached.Section)))
                throw new System.IO.InvalidDataException(
                    "Invalid campaign dialogue condition.");
        }
    }

    /// <summary>Sections, in play order.</summary>
    public System.Collections.Generic.List<CampaignSection> Sections { get; set; } = new();
    /// <summary>Reusable section checkpoints.</summary>
    public System.Collections.Generic.Dictionary<string, CampaignFact> Facts { get; set; } = new();
    /// <summary>Named world states that dialogue can check and set.</summary>
    public System.Collections.Generic.HashSet<string> Flags { get; set; } = new();
    /// <summary>Campaign-owned comms personas and conversations.</summary>
    public ScenarioPresentation Presentation { get; set; } = new();
    /// <summary>
    /// Validate requires unique, non-blank ids, a Count from 1 up to the section's chain count, and
    /// a conversation that exists in Presentation.
    /// </summary>
    public System.Collections.Generic.List<CampaignIntermission> Intermissions { get; set; } = new();

    /// <summary>
    /// Parses only; Validate needs a mission-exists callback and is called separately.
    /// </summary>
    public static CampaignManifest Load(string json) => GameData.Parse<CampaignManifest>(json, "campaign");
    /// <summary>
    /// Chains, Missions and MissionIds are rebuilt from Sections on each enumeration, so lookups
    /// are linear scans and reflect any edits to Sections at once.
    /// </summary>
    public IEnumerable<CampaignChain> Chains => Sections.SelectMany(s => s.Chains);
    public IEnumerable<CampaignMission> Missions => Chains.SelectMany(c => c.Missions);
    public IEnumerable<string> MissionIds => Missions.Select(m => m.Id);

    /// <summary>
    /// Returns the first chain holding the mission, or null; Validate rejects duplicate mission
    /// ids, so at most one chain can match.
    /// </summary>
    public CampaignChain? ChainOf(string missionId)
        => Chains.FirstOrDefault(c => c.Missions.Any(m => m.Id == missionId));

    public CampaignMission? Mission(string missionId)
        => Missions.FirstOrDefault(m => m.Id == missionId);

    /// <summary>
    /// Throws InvalidDataException on the first problem found. missionExists is asked once per
    /// campaign mission id and must return true, or the mission is reported as having no file.
    /// </summary>
    public void Validate(System.Func<string, bool> missionExists)
    {
        var ids = MissionIds.ToList();
        var chainIds = Chains.Select(c => c.Id).ToList();
        // An empty campaign is rejected before any other check.
        if (ids.Count == 0) throw new System.IO.InvalidDataException("The campaign has no missions.");
        foreach (CampaignFact fact in Facts.Values)
        {
            // A fact needs at least one mission, no repeats, only campaign missions, and a Minimum
            // from 1 to its mission count. Example: three missions with Minimum 4 is rejected.
            if (fact.Missions.Count == 0 || fact.Missions.Distinct().Count() != fact.Missions.Count ||
                fact.Missions.Any(id => !ids.Contains(id)) ||
                fact.Minimum is { } minimum && (minimum < 1 || minimum > fact.Missions.Count))
                throw new System.IO.InvalidDataException("Invalid campaign fact.");
        }
        // Each id must be unique, and Count cannot exceed the section's chain count, otherwise the
        // threshold could never be crossed. Example: a section with 3 chains and Count 4 is
        // rejected.
        if (Intermissions.Select(i => i.Id).Distinct().Count() != Intermissions.Count)
            throw new System.IO.InvalidDataException("Duplicate intermission id.");
        foreach (CampaignIntermission item in Intermissions)
            if (string.IsNullOrWhiteSpace(item.Id) || item.Count < 1 ||
                Sections.All(s => s.Id != item.Section) ||
                item.Count > (Sections.FirstOrDefault(s => s.Id == item.Section)?.Chains.Count ?? 0) ||
                !Presentation.Dialogues.ContainsKey(item.Conversation))
                throw new System.IO.InvalidDataException("Invalid intermission.");
        // Each shared conversation needs a defined mode and at least one line, and every line
        // needs a speaker listed in Characters and non-blank text.
        foreach (ScenarioConversation conversation in
            Presentation.Dialogues.Values)
        {
            if (!System.Enum.IsDefined(conversation.Mode) ||
                conversation.Lines.Count == 0 ||
                conversation.Lines.Any(l => !Presentation.Characters.ContainsKey(l.Speaker) ||
                    string.IsNullOrWhiteSpace(l.Text)))
                throw new System.IO.InvalidDataException(
                    "Invalid shared campaign conversation.");
        }
        // Applies the line-condition checks to the campaign's own presentation.
        ValidatePresentation(Presentation);
        foreach (CampaignContractOffer offer in Sections.SelectMany(s => s.Offers))
            if (!System.Enum.IsDefined(offer.Element) ||
                string.IsNullOrWhiteSpace(offer.Title) ||
                string.IsNullOrWhiteSpace(offer.Employer))
                throw new System.IO.InvalidDataException(
                    "Invalid campaign contract offer.");
        // The same mission id in two places is rejected, which keeps ChainOf and Mission
        // unambiguous.
        if (ids.Distinct().Count() != ids.Count)
            throw new System.IO.InvalidDataException("A mission appears twice in the campaign.");
        // Blank chain ids are caught separately, in the chain loop below.
        if (chainIds.Distinct().Count() != chainIds.Count || Sections.Select(s => s.Id).Distinct().Count() != Sections.Count)
            throw new System.IO.InvalidDataException("Campaign section and chain ids must be unique.");
        foreach (string id in ids)
            if (!missionExists(id)) throw new System.IO.InvalidDataException($"Campaign mission '{id}' has no file.");
        // A chain without missions is rejected, since ChainComplete would otherwise treat it as
        // complete with nothing played.
        foreach (CampaignChain chain in Chains)
        {
            if (string.IsNullOrWhiteSpace(chain.Id) || chain.Missions.Count == 0)
                throw new System.IO.InvalidDataException("A campaign chain needs an id and missions.");
            foreach (string requirement in chain.Requires)
            {
                // The "section:" prefix is 8 characters, so requirement[8..] is the section id,
                // e.g. "section:north" gives "north". A plain chain id must exist and must not
                // name the chain itself.
                bool valid = requirement.StartsWith("section:")
                    ? Sections.Any(s => s.Id == requirement[8..])
                    : chainIds.Contains(requirement) && requirement != chain.Id;
                if (!valid) throw new System.IO.InvalidDataException($"Chain '{chain.Id}' requires unknown '{requirement}'.");
            }
        }
        // Mission requirements must name another campaign mission, not the mission itself.
        foreach (CampaignMission mission in Missions)
            foreach (string required in mission.Requires)
                if (!ids.Contains(required) || required == mission.Id)
                    throw new System.IO.InvalidDataException($"Mission '{mission.Id}' requires unknown mission '{required}'.");
    }

    /// <summary>True when this mission completes the named section count.</summary>
    public bool Reaches(string missionId, IReadOnlySet<string> completedBefore,
        string section, int count)
    {
        // Takes all mission ids in the section. The result is true only if this mission belongs to
        // the section, was not yet completed, and finishing it brings the section's mission count
        // to exactly count. Example: 2 section missions done before, count 3, gives 2 + 1 == 3.
        // This counts missions, whereas CompletedBranches counts chains.
        System.Collections.Generic.List<string>? ids = Sections.FirstOrDefault(s => s.Id == section)
            ?.Chains.SelectMany(c => c.Missions).Select(m => m.Id).ToList();
        return ids is not null && ids.Contains(missionId) &&
            !completedBefore.Contains(missionId) &&
            ids.Count(completedBefore.Contains) + 1 == count;
    }

    public bool ChainComplete(CampaignChain chain, IReadOnlySet<string> completed)
        => chain.Missions.All(m => completed.Contains(m.Id));

    /// <summary>
    /// An empty Requires list means the chain is open. A section requirement needs every other
    /// chain in that section complete, so a chain can require its own section without waiting on
    /// itself.
    /// </summary>
    public bool ChainOpen(CampaignChain chain, IReadOnlySet<string> completed)
        => chain.Requires.All(requirement =>
            requirement.StartsWith("section:")
                ? Sections.First(s => s.Id == requirement[8..]).Chains
                    .Where(c => c != chain).All(c => ChainComplete(c, completed))
                : ChainComplete(Chains.First(c => c.Id == requirement), completed));

    /// <summary>
    /// Completed missions count as open if the manifest knows them. Otherwise the chain must be
    /// open, the previous mission of an ordered chain must be done (the first mission has no
    /// predecessor), and every mission in Requires must be done. ChainOf succeeded, so index is
    /// never -1.
    /// </summary>
    public bool IsOpen(string missionId, IReadOnlySet<string> completed)
    {
        if (completed.Contains(missionId)) return Mission(missionId) is not null;
        CampaignChain? chain = ChainOf(missionId);
        if (chain is null || !ChainOpen(chain, completed)) return false;
        int index = chain.Missions.FindIndex(m => m.Id == missionId);
        if (chain.Ordered && index > 0 && !completed.Contains(chain.Missions[index - 1].Id)) return false;
        return chain.Missions[index].Requires.All(completed.Contains);
    }

    /// <summary>
    /// Runs the same checks as IsOpen and records each unmet one as text: chain titles, "every
    /// &lt;section title&gt; chain", or mission names from the title callback. Unknown missions
    /// give an empty list, and so do missions with nothing blocking them.
    /// </summary>
    public System.Collections.Generic.List<string> Waiting(string missionId,
        IReadOnlySet<string> completed, System.Func<string, string> title)
    {
        var result = new System.Collections.Generic.List<string>();
        CampaignChain? chain = ChainOf(missionId);
        if (chain is null) return result;
        foreach (string requirement in chain.Requires)
        {
            if (requirement.StartsWith("section:"))
            {
                CampaignSection section = Sections.First(s => s.Id == requirement[8..]);
                if (section.Chains.Where(c => c != chain).Any(c => !ChainComplete(c, completed)))
                    result.Add($"every {section.Title} chain");
                continue;
            }
            CampaignChain dependency = Chains.First(c => c.Id == requirement);
            if (!ChainComplete(dependency, completed)) result.Add(dependency.Title);
        }
        int index = chain.Missions.FindIndex(m => m.Id == missionId);
        if (chain.Ordered && index > 0 && !completed.Contains(chain.Missions[index - 1].Id))
            result.Add(title(chain.Missions[index - 1].Id));
        result.AddRange(chain.Missions[index].Requires.Where(r => !completed.Contains(r)).Select(title));
        return result;
    }

    /// <summary>The next mission that is already reachable from wherever the
    /// chain currently has been played.</summary>
    public string? NextAfter(string missionId, IReadOnlySet<string> completed)
    {
        // Looks only at missions after the given one in its chain, and returns the first that is
        // not completed but is open. It returns null for an unknown mission or when no such
        // mission exists.
        CampaignChain? chain = ChainOf(missionId);
        if (chain is null) return null;
        int index = chain.Missions.FindIndex(m => m.Id == missionId);
        return chain.Missions.Skip(index + 1).Select(m => m.Id)
            .FirstOrDefault(id => !completed.Contains(id) && IsOpen(id, completed));
    }

    /// <summary>Missions that become reachable because <paramref name="missionId"/>
    /// is about to be recorded as complete.</summary>
    public System.Collections.Generic.List<string> OpenedBy(string missionId,
        IReadOnlySet<string> completedBefore)
    {
        // Returns missions that were closed before and are open once missionId is added. The
        // mission itself and anything already completed are excluded. Each candidate costs two
        // IsOpen scans.
        System.Collections.Generic.HashSet<string> after = completedBefore.Append(missionId).ToHashSet();
        return MissionIds.Where(id => id != missionId && !completedBefore.Contains(id) &&
            !IsOpen(id, completedBefore) && IsOpen(id, after)).ToList();
    }
}
