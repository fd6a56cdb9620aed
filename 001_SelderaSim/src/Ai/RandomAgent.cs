namespace Seldera.Sim.Ai;

/// <summary>
/// Legal random baseline. Every action it takes comes from CandidateGenerator, so it only ever
/// issues legal commands.
/// </summary>
public sealed class RandomAgent : IAgent
{
    public string Name => "random";
    private readonly AgentOptions _o;
    private readonly Rng _rng;

    private static readonly Dictionary<CandidateKind, double> KindWeight = new()
    {
        [CandidateKind.Nodejack] = 3.0,
        [CandidateKind.Relay] = 1.5,
        [CandidateKind.Attack] = 2.0,
        [CandidateKind.Defend] = 1.5,
        [CandidateKind.Tower] = 1.0,
        [CandidateKind.Beacon] = 0.5,
    };

    public RandomAgent(AgentOptions o)
    {
        _o = o;
        _rng = new Rng(o.Seed);
    }

    public IEnumerable<Command> Decide(World world, int playerId)
    {
        var p = world.PlayerById(playerId);
        // A null MaxElements means no cap on element picks.
        var picksFull = p.Tech.Elements.Count >= (_o.MaxElements ?? int.MaxValue);
        var candidates = CandidateGenerator.Generate(world, playerId, _o.Config)
            .Where(c => !picksFull || c.Command is not ChooseElementCommand).ToList();
        var picks = candidates.Where(c => c.Command is ChooseElementCommand).ToList();
        if (picks.Count > 0)
        {
            // Follows the configured element order, indexed by how many elements are already
            // owned. Past the end of that list, nothing is wanted.
            var wanted = p.Tech.Elements.Count < _o.Elements.Count ? _o.Elements[p.Tech.Elements.Count].ToString() : null;
            // Falls back to a random pick when the wanted element isn't offered.
            var pick = picks.FirstOrDefault(c => c.UnitId == wanted) ?? picks[_rng.Range(0, picks.Count)];
            // An element pick is the only command issued in that decision.
            return [pick.Command];
        }

        // Loadouts don't wait on the flow clock, so garbage issuance must be bounded per decision:
        // at most one candidate per slot goal, then the usual occasional pass.
        var goals = candidates.Where(c => c.Command is SetCommonSlotCommand or SetElementSlotCommand).GroupBy(
            c => c.Command switch { SetCommonSlotCommand s => $"c{s.Slot}", SetElementSlotCommand e => $"{e.Element}{e.Slot}", _ => "" })
            .Select(g => g.ElementAt(_rng.Range(0, g.Count())).Command);
        // One random candidate per slot key ("c" plus slot for common, element plus slot
        // otherwise). These are returned alone, ahead of any other action.
        var list = goals.ToList();
        if (list.Count > 0) return list;
        // Nodejack candidates survive only about 2% of the time.
        var actionable = candidates.Where(c => c.Affordable &&
            (c.Kind != CandidateKind.Nodejack || _rng.NextDouble() < 0.02)).ToList();
        // About 30% of decisions do nothing even when something is actionable.
        if (actionable.Count == 0 || _rng.NextDouble() < 0.3) return [];
        // Weighted pick: don't let generator ordering decide what the random baseline spends its
        // actions on.
        var total = actionable.Sum(c => KindWeight.GetValueOrDefault(c.Kind, 0.5));
        var roll = _rng.NextDouble() * total;
        foreach (var a in actionable)
        {
            roll -= KindWeight.GetValueOrDefault(a.Kind, 0.5);
            if (roll <= 0) return [a.Command];
        }
        // Covers rounding leaving the roll just above zero after the last subtraction.
        return [actionable[^1].Command];
    }
}
