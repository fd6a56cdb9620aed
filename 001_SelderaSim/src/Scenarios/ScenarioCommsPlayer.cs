namespace Seldera.Sim.Scenarios;

/// <summary>
/// Plays mission briefings, radio cues, debriefs and campaign intermissions,
/// and keeps their log.
/// </summary>
public sealed class ScenarioCommsPlayer
{
    /// <summary>
    /// The callsign substituted for <c>{callsign}</c> in line text when none is given.
    /// </summary>
    public const string DefaultCallsign = "Operator";

    private readonly ScenarioPresentation _presentation;
    private readonly IReadOnlySet<string> _completed;
    private readonly CampaignManifest? _campaign;
    private readonly string? _mission;
    private readonly string _callsign;
    private readonly List<ScenarioLogEntry> _history = [];
    private readonly Queue<Transmission> _queue = [];
    private Transmission? _active;
    private int _serial;
    /// <summary>
    /// A stage of -1 means none seen yet, so the first Sync records only "Objective started" and no
    /// completion.
    /// </summary>
    private int _stage = -1, _seenCues, _line;
    private double _age;
    private bool _begun;
    private bool _ended;
    private readonly Dictionary<string, ScenarioCharacter> _characters = new();
    // Intermissions that became due between missions, spoken through the next debrief.
    private readonly HashSet<string> _pendingIntermissions = [];
    /// <summary>
    /// How often each scene has played, per repeat group — intro rotation.
    /// </summary>
    private readonly Dictionary<string, int> _playCounts = new();
    private readonly HashSet<string> _flags;

    /// <summary>Flags set by dialogue lines so far.</summary>
    public IReadOnlySet<string> Flags => _flags;

    /// <summary>A campaign intermission has finished.</summary>
    public event Action<string>? IntermissionCompleted;

    /// <summary>A dialogue line has set a new flag.</summary>
    public event Action<string>? FlagSet;

    /// <summary>Replaces the intermissions to be spoken through the next debrief.</summary>
    public void SetPendingIntermissions(IEnumerable<string> ids)
    {
        _pendingIntermissions.Clear();
        _pendingIntermissions.UnionWith(ids);
    }

    /// <summary>
    /// The speaking characters: the campaign's cast, overridden by the mission's own.
    /// </summary>
    public IReadOnlyDictionary<string, ScenarioCharacter> Characters => _characters;

    /// <summary>Data-driven briefing and debrief loop.</summary>
    public ScenarioCommsPlayer(ScenarioPresentation presentation,
        IReadOnlySet<string>? completed = null, string? callsign = null,
        CampaignManifest? campaign = null, string? mission = null,
        IReadOnlySet<string>? flags = null)
    {
        _presentation = presentation; _completed = completed ?? new HashSet<string>();
        _campaign = campaign; _mission = mission;
        // The flags are copied, so dialogue never adds to the caller's set.
        _flags = flags?.ToHashSet() ?? new HashSet<string>();
        _callsign = string.IsNullOrWhiteSpace(callsign) ? DefaultCallsign : callsign!;
        // The campaign's cast, then the mission's own, which win disputes.
        foreach (var pair in campaign?.Presentation.Characters
                 ?? new Dictionary<string, ScenarioCharacter>()) _characters[pair.Key] = pair.Value;
        // Applied second, so a mission character replaces a campaign one with the same key.
        foreach (var pair in presentation.Characters) _characters[pair.Key] = pair.Value;
    }

    public IReadOnlyList<ScenarioLogEntry> History => _history;
    public ScenarioConversation? Conversation => _active?.Conversation;
    /// <summary>
    /// Lines[_line] is always in range while a transmission is active: empty conversations are
    /// never started, and Advance clears _active once _line reaches the count.
    /// </summary>
    public ScenarioDialogueLine? Line => _active?.Conversation.Lines[_line];
    public int TransmissionSerial => _active?.Serial ?? 0;
    public int StageSerial { get; private set; }
    public int LineIndex => _line;
    public bool IsBlocking => Conversation?.Mode == ScenarioCommsMode.Paused;
    public bool DebriefPending => _active?.Debrief == true || _queue.Any(t => t.Debrief);

    /// <summary>Characters revealed for the active line (42 characters/second).</summary>
    public int VisibleCharacters => Line is null ? 0 : Math.Min(Line.Text.Length, (int)(_age * 42));
    public bool Revealing => Line is not null && VisibleCharacters < Line.Text.Length;

    public void Begin(ScenarioRuntime mission, double time)
    {
        if (_begun) return;
        _begun = true;
        var title = _presentation.Identifier.Length > 0 ? _presentation.Identifier : mission.Definition.Title;
        // The trim drops the " · " and newline separators left at the ends when the title,
        // location or premise is empty.
        _history.Add(new(time, "Mission briefing", $"{title} · {_presentation.Location}\n{_presentation.Premise}".Trim(' ', '·', '\n'), ""));
        if (_presentation.Opening is { } opening) Play(opening, time);
        // While this is set, cues that fire during the first Sync queue behind the opening instead
        // of replacing it.
        _starting = true;
        try { Sync(mission, time); }
        finally { _starting = false; }
    }

    public void Sync(ScenarioRuntime mission, double time)
    {
        if (!_begun) return;
        if (_stage != mission.StageIndex)
        {
            // The objective that just completed gets its own record, stamped at
            // the moment the director advanced — not lost behind the new one.
            if (_stage >= 0)
            {
                _history.Add(new(time, "Objective completed",
                    mission.Definition.Stages[_stage].Title, ""));
                // Radio left over from the previous objective is dropped unless it blocks.
                if (!IsBlocking) _active = null;
                _queue.Clear();
            }
            _stage = mission.StageIndex;
            StageSerial++;
            _history.Add(new(time, "Objective started",
                mission.Stage.Title + "\n" + string.Join("\n", mission.Stage.Objectives.Where(c => !c.Optional).Select(c => c.Text)), ""));
        }
        // Cues become due only when the mission's conditions say so.
        while (_seenCues < mission.Comms.Count)
        {
            // Each cue plays once. It is stamped with its own time, not with the sync time.
            var cue = mission.Comms[_seenCues++];
            Play(cue.Conversation, cue.Time);
        }
        if (mission.Finished && !_ended)
        {
            _ended = true;
            // No stage change follows the last objective, so its completion is recorded here.
            if (mission.Complete) _history.Add(new(time, "Objective completed", mission.Stage.Title, ""));
            _history.Add(new(time, mission.Complete ? "Mission complete" : "Mission failed",
                mission.Outcome.Length > 0 ? mission.Outcome : mission.Definition.Title, ""));
        }
    }

    public void Play(string id, double time, bool debrief = false)
    {
        if (!_presentation.Dialogues.TryGetValue(id, out var source)) return;
        // Campaign intros rotate: repeats of a scene play their alternate.
        var key = source.RepeatGroup is { } group ? "group:" + group : "conversation:" + id;
        var count = _playCounts.GetValueOrDefault(key);
        _playCounts[key] = count + 1;
        if (count > 0 && source.RepeatConversations.Count > 0)
            source = _presentation.Dialogues[source.RepeatConversations[(count - 1) % source.RepeatConversations.Count]];
        // Only a debrief chains the after-debrief conversations onto its lines.
        var lines = (debrief
            ? source.Lines.Concat(_presentation.AfterDebrief.Where(_presentation.Dialogues.ContainsKey)
                .SelectMany(a => _presentation.Dialogues[a].Lines))
            : source.Lines).Where(l => l.Says(_completed,
            // A milestone requirement holds only in a debrief, where the
            // campaign says that section was reached.
            m => debrief && _campaign is not null && _mission is not null
                 && _campaign.Reaches(_mission, _completed, m.Section, m.Count),
            _campaign, _flags)).Select(Present).ToList();
        var conversation = new ScenarioConversation
        {
            Mode = source.Mode, Title = source.Title, Focus = source.Focus, Select = source.Select,
            Lines = lines,
        };
        // An empty result logs nothing and takes no serial, but it has already counted as a play
        // for rotation.
        if (conversation.Lines.Count == 0) return;
        foreach (var l in conversation.Lines)
            _history.Add(new(time, conversation.Mode == ScenarioCommsMode.Alert ? "Combat alert" : debrief ? "Debrief" : "Radio", l.Text, l.Speaker));
        var transmission = new Transmission(++_serial, id, conversation, debrief);
        // Foreground radio preempts anything non-blocking and flushes the queue. Background radio
        // only starts if the channel is idle, otherwise it waits in the queue.
        if (conversation.Mode != ScenarioCommsMode.Background && !IsBlocking && !_starting) { _active = null; _queue.Clear(); }
        if (_active is null) Start(transmission);
        else _queue.Enqueue(transmission);
    }

    public void BeginDebrief(double time, string? id = null)
    {
        // A debrief clears the channel even if a blocking conversation is active.
        _active = null; _queue.Clear();
        if ((id ?? _presentation.Debrief) is { } debrief) Play(debrief, time, debrief: true);
        // An intermission reached at the end of a mission has no further scene
        // to hang off, so it plays in the debrief itself, tagged to it.
        // Intermissions that fell due while the chapter was still going are
        // spoken here too, before the now-known ones.
        if (_campaign is not null && _mission is not null)
            BeginIntermissions(time,
                _pendingIntermissions.Concat(_campaign.ReachedIntermissions(_mission, _completed).Select(i => i.Id)),
                _completed.Append(_mission).ToHashSet());
    }

    /// <summary>
    /// Speaks the given campaign intermissions, paused and tagged as
    /// intermissions so their completion is reported. Their lines join the log.
    /// </summary>
    public void BeginIntermissions(double time, IEnumerable<string> ids, IReadOnlySet<string>? completed = null)
    {
        if (_campaign is null) return;
        var wanted = new HashSet<string>(ids);
        // Playback follows the campaign's intermission order, not the order of the ids, and
        // duplicate ids collapse.
        var due = _campaign.Intermissions.Where(i => wanted.Contains(i.Id));
        // Flags set by an earlier intermission in this same batch count for the
        // later ones.
        var futureFlags = _flags.ToHashSet();
        foreach (var intermission in due)
        {
            // Each intermission's conversation must exist in the campaign dialogues, or the
            // indexer throws.
            var source = _campaign.Presentation.Dialogues[intermission.Conversation];
            var conversation = new ScenarioConversation
            {
                Mode = ScenarioCommsMode.Paused, Title = source.Title,
                Lines = source.Lines
                    .Where(l => l.Says(completed ?? _completed, null, _campaign, futureFlags)).Select(Present).ToList(),
            };
            futureFlags.UnionWith(conversation.Lines.SelectMany(l => l.SetFlags));
            // An intermission with no lines to say completes at once.
            if (conversation.Lines.Count == 0)
            {
                // This fires at once, possibly before earlier intermissions in the batch have
                // finished playing.
                IntermissionCompleted?.Invoke(intermission.Id);
                continue;
            }
            foreach (var l in conversation.Lines)
                _history.Add(new(time, "Intermission", l.Text, l.Speaker));
            // Marked as debrief, so DebriefPending stays true until it is finished or cleared.
            var transmission = new Transmission(++_serial, intermission.Conversation, conversation, Debrief: true, intermission.Id);
            // Intermissions never preempt. They always queue behind the active transmission.
            if (_active is null) Start(transmission);
            else _queue.Enqueue(transmission);
        }
    }
    private bool _starting;

    private void Start(Transmission transmission)
    {
        _active = transmission; _line = 0; _age = 0;
    }

    /// <summary>Line text as the player reads it, with their callsign filled in.</summary>
    private ScenarioDialogueLine Present(ScenarioDialogueLine line) => new()
    {
        Speaker = line.Speaker,
        Text = line.Text.Replace("{callsign}", _callsign),
        Expression = line.Expression, Focus = line.Focus, Select = line.Select,
        SetFlags = [.. line.SetFlags],
    };

    public void Update(double seconds)
    {
        if (_active is null) return;
        _age += Math.Max(0, seconds);
        // Hold time counts from the line's start, reveal included: max(6, length / 18 + 2)
        // seconds, so a 90-character line gets 7 seconds. Blocking lines advance only on demand.
        if (!IsBlocking && !Revealing && _age >= Math.Max(6, Line.Text.Length / 18.0 + 2)) Advance();
    }

    public void Advance()
    {
        if (_active is null) return;
        // The first press finishes the reveal. The extra 0.01 seconds keeps (int)(_age * 42) from
        // flooring to one short of the length.
        if (Revealing) { _age = Line.Text.Length / 42.0 + 0.01; return; }
        // Flags take effect when a line is advanced past. FlagSet fires only for flags not already
        // set.
        foreach (var flag in Line.SetFlags)
            if (_flags.Add(flag)) FlagSet?.Invoke(flag);
        if (++_line < _active.Conversation.Lines.Count) { _age = 0; return; }
        var intermission = _active.Intermission;
        // Completion is reported only after the last line, never on a dismiss.
        if (intermission is not null) IntermissionCompleted?.Invoke(intermission);
        _active = null;
        if (_queue.TryDequeue(out var next)) Start(next);
    }

    public void DismissRadio()
    {
        // Dismissing skips the remaining lines' flags and any intermission completion.
        if (_active is null || IsBlocking) return;
        _active = null;
        if (_queue.TryDequeue(out var next)) Start(next);
    }

    private sealed record Transmission(int Serial, string Id, ScenarioConversation Conversation, bool Debrief,
        string? Intermission = null);
}
