/*
 * Turns simulation events into bytes and back: Write emits a one-byte tag naming the event kind,
 * then that event's fields, and Read switches on the tag to rebuild it. Nothing marks where one
 * field ends, so both methods must keep the same field order for each tag. Vectors travel as two
 * doubles, X then Y.
 */
namespace Seldera.Sim.Net;

using System.IO;

/// <summary>The ordered simulation stream as a tagged wire format. Every message field
/// is a primitive, so payloads are explicit rather than leaking framing concerns.</summary>
public static class EventCodec
{
    static void Write(BinaryWriter o, V2 v) { o.Write(v.X); o.Write(v.Y); }
    /// <summary>
    /// C# evaluates arguments left to right, so X is read before Y, matching Write.
    /// </summary>
    static V2 ReadV2(BinaryReader r) { return new V2(r.ReadDouble(), r.ReadDouble()); }

    public static void Write(BinaryWriter o, SimEvent e)
    {
        switch (e)
        {
            case CommandResultEvent ev: o.Write((byte)1); o.Write(ev.PlayerId); o.Write(ev.Ok); o.Write(ev.Message); break;
            case StructurePlacedEvent ev: o.Write((byte)2); o.Write(ev.StructureId); break;
            case StructureCompletedEvent ev: o.Write((byte)3); o.Write(ev.StructureId); break;
            // Fields go out as id, owner, def id, x, y, size, refund and killed, the same order
            // Read passes them to the constructor.
            case StructureDestroyedEvent ev:
                o.Write((byte)4); o.Write(ev.StructureId); o.Write(ev.Owner); o.Write(ev.DefId);
                o.Write(ev.X); o.Write(ev.Y); o.Write(ev.Size); o.Write(ev.Refund); o.Write(ev.Killed);
                break;
            case ShotEvent ev: o.Write((byte)5); o.Write(ev.SourceId); o.Write(ev.Visual); Write(o, ev.From); Write(o, ev.Dir); break;
            case ImpactEvent ev: o.Write((byte)6); o.Write(ev.Visual); Write(o, ev.Pos); o.Write(ev.Damage); o.Write(ev.Blocked); o.Write(ev.Immune); o.Write(ev.OnFlyer); break;
            case FlyerDestroyedEvent ev: o.Write((byte)7); o.Write(ev.FlyerId); o.Write(ev.DefId); Write(o, ev.Pos); o.Write(ev.ShotDown); break;
            case IncomeEvent ev: o.Write((byte)8); o.Write(ev.PlayerId); o.Write(ev.Amount); break;
            case NodeSpawnedEvent ev: o.Write((byte)9); o.Write(ev.NodeId); break;
            case NodeRemovedEvent ev: o.Write((byte)10); o.Write(ev.NodeId); break;
            case PlayerEliminatedEvent ev: o.Write((byte)11); o.Write(ev.PlayerId); break;
            case GameOverEvent ev: o.Write((byte)12); o.Write(ev.WinningTeam); break;
            // This event carries no payload, so the tag alone is the whole message.
            case SecondElementOpenedEvent: o.Write((byte)13); break;
            // The throw comes before any byte is written, so an unsupported event leaves nothing
            // half-written in the stream.
            default: throw new ArgumentException("No wire format for " + e.GetType().Name);
        }
    }

    public static SimEvent Read(BinaryReader r)
    {
        // An unknown tag throws after this byte has already been consumed.
        byte tag = r.ReadByte();
        // Each constructor's arguments are read left to right, so their order must match Write's
        // field order; for tag 5 that is source id, visual, From, then Dir.
        return tag switch
        {
            1 => new CommandResultEvent(r.ReadInt32(), r.ReadBoolean(), r.ReadString()),
            2 => new StructurePlacedEvent(r.ReadInt32()),
            3 => new StructureCompletedEvent(r.ReadInt32()),
            4 => new StructureDestroyedEvent(r.ReadInt32(), r.ReadInt32(), r.ReadString(),
                    r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadDouble(), r.ReadBoolean()),
            5 => new ShotEvent(r.ReadInt32(), r.ReadString(), ReadV2(r), ReadV2(r)),
            6 => new ImpactEvent(r.ReadString(), ReadV2(r), r.ReadDouble(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean()),
            7 => new FlyerDestroyedEvent(r.ReadInt32(), r.ReadString(), ReadV2(r), r.ReadBoolean()),
            8 => new IncomeEvent(r.ReadInt32(), r.ReadDouble()),
            9 => new NodeSpawnedEvent(r.ReadInt32()),
            10 => new NodeRemovedEvent(r.ReadInt32()),
            11 => new PlayerEliminatedEvent(r.ReadInt32()),
            12 => new GameOverEvent(r.ReadInt32()),
            13 => new SecondElementOpenedEvent(),
            _ => throw new InvalidDataException($"Unknown event type {tag}"),
        };
    }
}
