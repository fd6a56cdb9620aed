/*
 * Turns player commands into binary frames and back: a one-byte tag from 1 to 5 picks the command
 * type, then its fields follow in a fixed order that Encode and Decode must match. Decode takes
 * the sender's player id from the caller, not from the bytes, then rejects trailing bytes and
 * undefined enum values.
 */
namespace Seldera.Sim.Net;

/// <summary>
/// The wire format for commands, explicit and stable.
/// </summary>
public static class CommandCodec
{
    public static byte[] Encode(Command c)
    {
        var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        switch (c)
        {
            case PlaceCommand p:
                w.Write((byte)1);
                // X and Y are cast to 16-bit shorts and facing to a single byte, matching the
                // reads in Decode.
                w.Write(p.UnitId); w.Write((short)p.X); w.Write((short)p.Y); w.Write((byte)p.Facing);
                break;
            case SetCommonSlotCommand s:
                w.Write((byte)2);
                w.Write((byte)s.Slot); w.Write(s.UnitId);
                break;
            case ChooseElementCommand ch:
                w.Write((byte)3);
                w.Write((byte)ch.Element);
                break;
            case UnlockThirdSlotCommand u:
                w.Write((byte)4);
                w.Write((byte)u.Element);
                break;
            case SetElementSlotCommand e:
                w.Write((byte)5);
                w.Write((byte)e.Element); w.Write((byte)e.Slot); w.Write(e.UnitId);
                break;
            // A command type with no tag here cannot be sent.
            default:
                throw new ArgumentException("No wire format for " + c.GetType().Name);
        }
        return stream.ToArray();
    }

    public static Command Decode(byte[] bytes, int playerId)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        var command = r.ReadByte() switch
        {
            1 => (Command)new PlaceCommand(playerId, ReadUnitId(r), r.ReadInt16(), r.ReadInt16(), (Facing)r.ReadByte()),
            2 => new SetCommonSlotCommand(playerId, r.ReadByte(), ReadUnitId(r)),
            3 => new ChooseElementCommand(playerId, (Element)r.ReadByte()),
            4 => new UnlockThirdSlotCommand(playerId, (Element)r.ReadByte()),
            5 => new SetElementSlotCommand(playerId, (Element)r.ReadByte(), r.ReadByte(), ReadUnitId(r)),
            var tag => throw new InvalidDataException($"Unknown command type {tag}")
        };
        // Extra bytes after a complete command are rejected, so each frame carries exactly one
        // command.
        if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing command bytes.");
        // Casting a byte to an enum accepts any value, so each parsed Facing or Element is checked
        // to be a defined member before the command is returned.
        var valid = command switch
        {
            PlaceCommand p => Enum.IsDefined(p.Facing),
            ChooseElementCommand c => Enum.IsDefined(c.Element),
            UnlockThirdSlotCommand u => Enum.IsDefined(u.Element),
            SetElementSlotCommand e => Enum.IsDefined(e.Element),
            _ => true
        };
        if (!valid) throw new InvalidDataException("Unknown command enum value.");
        return command;
    }

    /// <summary>The declared string length may run past the frame — a format
    /// error inside the command, not the stream prefix.</summary>
    private static string ReadUnitId(BinaryReader r)
    {
        // ReadString reads a 7-bit-encoded length prefix and throws FormatException on a bad one,
        // which is rethrown as InvalidDataException like the other format errors.
        try { return r.ReadString(); }
        catch (FormatException e) { throw new InvalidDataException("Malformed unit id length.", e); }
    }
}
