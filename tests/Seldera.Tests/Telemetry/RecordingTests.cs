/*
 * Records a short host match against an AI opponent with MatchRecorder, then saves it to a
 * JSON-lines file. The tests rebuild the match from that file alone, replaying the recorded
 * commands at their ticks until the world fingerprint matches. They also check that a header whose
 * content was altered, or whose version is newer, is refused.
 */
using System.Text.Json;
using Seldera.Sim;
using Seldera.Sim.Ai;
using Seldera.Sim.Net;
using Seldera.Sim.Telemetry;

namespace Seldera.Tests.Telemetry;

public class RecordingTests
{
    /// <summary>
    /// Player 1 is the computer on team 1. It is registered as an agent inside Record.
    /// </summary>
    static readonly MatchSetup Setup = new()
    {
        Seed = 7, CountdownSeconds = 1,
        Players = [new() { Name = "Ada", Slot = 0 }, new() { Name = "Computer", Team = 1, ColorIndex = 1, Slot = 1 }],
    };

    /// <summary>Records a short host match the way GameSession does and returns the saved lines.</summary>
    static (string[] Lines, World Final) Record()
    {
        var sim = new Simulation(TestData.Game(), Setup);
        var recorder = new MatchRecorder(sim.World, "host", 15, Setup);
        recorder.Attach(sim);
        recorder.RecordAgent(1, "utility:balanced:hard", new AgentOptions { Seed = 3, Config = TestData.Ai() }, 0.5);
        var w = sim.World;
        // This command is refused, but it is still recorded, which is why three commands are
        // expected later.
        sim.Enqueue(new SetCommonSlotCommand(0, 0, "picket_turret"));   // refused: the countdown runs
        for (int tick = 0; tick < 400; tick++)
        {
            if (tick == 20) sim.Enqueue(new SetCommonSlotCommand(0, 0, "picket_turret"));
            if (tick == 30)
            {
                // This finds the first legal tile in row-major order, where x = i % width and y =
                // i / width.
                var spot = Enumerable.Range(0, w.Map.Land.Length)
                    .First(i => Placement.Validate(w, 0, w.Data.Units["picket_turret"], i % w.Map.Width, i / w.Map.Width).Ok);
                sim.Enqueue(new PlaceCommand(0, "picket_turret", spot % w.Map.Width, spot / w.Map.Width, Facing.North));
            }
            sim.Step();
            recorder.Tick(w, w.DrainEvents().ToList());
        }
        recorder.Snapshot(w);
        var path = Path.Combine(Path.GetTempPath(), $"netrec-{Guid.NewGuid():N}.jsonl");
        recorder.Save(path);
        // The finally block deletes the temporary file even though its lines have already been
        // read.
        try { return (File.ReadAllLines(path), w); }
        finally { File.Delete(path); }
    }

    /// <summary>Rebuilds the match from the file alone: data and map from the header, then the recorded commands
    /// at their ticks.</summary>
    [Fact]
    public void RecordedMatchIsRebuiltFromItsFileAlone()
    {
        var (lines, final) = Record();
        var entries = lines.Select(l => JsonDocument.Parse(l).RootElement).ToList();
        // The match header comes first, then the agent entry, and the header alone is enough to
        // rebuild data, setup and layout.
        Assert.Equal(["match", "agent"], entries.Take(2).Select(e => e.GetProperty("type").GetString()));
        Assert.Contains(entries, e => e.GetProperty("type").GetString() == "placed");
        Assert.Equal(4, entries.Count(e => e.GetProperty("type").GetString() == "snapshot"));

        var manifest = RecordingManifest.FromHeader(entries[0])!;
        var replay = new Simulation(manifest.LoadData(), manifest.Setup, manifest.LoadLayout());
        var commands = entries.Where(e => e.GetProperty("type").GetString() == "command").ToList();
        Assert.Equal(3, commands.Count);
        // Each recorded command is queued before the step of its recorded tick, so it runs on the
        // same tick as in the original. Only the two command kinds that were recorded are handled.
        while (replay.World.Tick < final.Tick)
        {
            foreach (var c in commands.Where(c => c.GetProperty("tick").GetInt64() == replay.World.Tick))
                replay.Enqueue(c.GetProperty("cmd").GetString() == "Place"
                    ? new PlaceCommand(0, c.GetProperty("unit").GetString()!, c.GetProperty("x").GetInt32(), c.GetProperty("y").GetInt32(), Facing.North)
                    : new SetCommonSlotCommand(0, c.GetProperty("slot").GetInt32(), c.GetProperty("unit").GetString()!));
            replay.Step();
        }
        Assert.Equal(WorldSync.Fingerprint(final), WorldSync.Fingerprint(replay.World));
    }

    [Fact]
    public void TamperedRecordingIsRefused()
    {
        var header = Record().Lines[0];
        var tampered = header.Replace("\\u0022startingFlux\\u0022:100", "\\u0022startingFlux\\u0022:900");
        Assert.NotEqual(header, tampered);
        var e = Assert.Throws<InvalidDataException>(() => RecordingManifest.FromHeader(JsonDocument.Parse(tampered).RootElement));
        Assert.Contains("checksum", e.Message);
        // A header claiming version 2 is also refused.
        var future = header.Replace("\"Version\":1", "\"Version\":2");
        Assert.Throws<InvalidDataException>(() => RecordingManifest.FromHeader(JsonDocument.Parse(future).RootElement));
    }
}
