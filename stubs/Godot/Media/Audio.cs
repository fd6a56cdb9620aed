// Stand-in for the Godot engine API (not the engine): the audio the Seldera client uses. Nothing is heard: a player
// counts as playing for its stream's length, and AudioServer keeps the bus table.
using System.Collections.Generic;

namespace Godot;

public partial class AudioStream : Resource
{
    /// <summary>Seconds of sound; a stream with no data lasts no time.</summary>
    internal virtual double Length => 0;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum { Format8Bits = 0, Format16Bits = 1 }

    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public byte[] Data { get; set; } = [];

    internal override double Length => MixRate > 0 ? Data.Length / (Format == FormatEnum.Format16Bits ? 2.0 : 1.0) / MixRate : 0;
}

public partial class AudioStreamPlayer : Node
{
    private ulong _endMsec;

    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public StringName Bus { get; set; } = "Master";

    public bool Playing
    {
        get => Time.GetTicksMsec() < _endMsec;
        set { if (value) Play(); else Stop(); }
    }

    public void Play(float fromPosition = 0)
    {
        if (Stream == null) return;
        _endMsec = Time.GetTicksMsec() + (ulong)((Stream.Length - fromPosition) / PitchScale * 1000);
    }

    public void Stop() => _endMsec = 0;
}

public static class AudioServer
{
    private static readonly List<(string Name, float VolumeDb, bool Mute, string Send)> Buses = [("Master", 0f, false, "")];

    public static int BusCount
    {
        get => Buses.Count;
        set { while (Buses.Count < value) AddBus(); if (Buses.Count > value) Buses.RemoveRange(value, Buses.Count - value); }
    }

    public static void AddBus(int atPosition = -1)
    {
        // Every added bus is named "New Bus", so repeats share a name; Godot numbers them ("New
        // Bus 2").
        var bus = ("New Bus", 0f, false, "Master");
        if (atPosition < 0 || atPosition > Buses.Count) Buses.Add(bus); else Buses.Insert(atPosition, bus);
    }

    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName.ToString());
    /// <summary>
    /// A bus index outside the table throws ArgumentOutOfRangeException in this stub, here and in
    /// the calls below, where Godot logs an error instead.
    /// </summary>
    public static void SetBusName(int busIdx, string name) => Buses[busIdx] = Buses[busIdx] with { Name = name };
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx] = Buses[busIdx] with { Send = send.ToString() };
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx] = Buses[busIdx] with { VolumeDb = volumeDb };
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx] = Buses[busIdx] with { Mute = enable };
    public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
    public static bool IsBusMute(int busIdx) => Buses[busIdx].Mute;
}
