/*
 * Captures and restores the data a replay needs. Capture stores the world's balance and unit data
 * as JSON strings with SHA-256 checksums, along with the build identity, the setup and the full
 * map layout. The manifest sits in a recording's header line. FromHeader reads it back and rejects
 * an unknown version or any snapshot whose hash no longer matches. LoadData and LoadLayout then
 * rebuild GameData and a MapLayout from the stored snapshots, so replay works from recorded values
 * instead of regenerating the map from its seed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Seldera.Sim.Scenarios;

namespace Seldera.Sim.Telemetry;

public sealed class RecordingManifest
{
    /// <summary>
    /// Format version; FromHeader accepts only 1.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>Build identity, e.g. "1.2.0+abc123". Read from the assembly's informational version.</summary>
    public string BuildVersion { get; set; } = "";
    /// <summary>
    /// Part of the informational version after '+', or "unknown" when there is none.
    /// </summary>
    public string Revision { get; set; } = "";
    /// <summary>
    /// Module version id of the assembly that contains Simulation.
    /// </summary>
    public string ModuleId { get; set; } = "";
    /// <summary>The resolved data used by the match. Self-contained snapshots are the trust path for replay.</summary>
    public string BalanceJson { get; set; } = "";
    public string UnitsJson { get; set; } = "";
    /// <summary>
    /// Lowercase hex SHA-256 of the stored JSON strings, recomputed and compared in FromHeader.
    /// </summary>
    public string BalanceSha256 { get; set; } = "";
    public string UnitsSha256 { get; set; } = "";
    /// <summary>Who was there, the countdown and the seed.</summary>
    public MatchSetup Setup { get; set; } = new();
    /// <summary>The final map, stored explicitly rather than regenerated from the seed.</summary>
    public bool[] Land { get; set; } = Array.Empty<bool>();
    public ScenarioDefinition Scenario { get; set; }
    /// <summary>
    /// Each point is a two-element [x, y] array so it round-trips through JSON; LoadLayout rejects
    /// any other length.
    /// </summary>
    public System.Collections.Generic.List<int[]> CoreSpots { get; set; } = new();
    public System.Collections.Generic.List<int[]> Nodes { get; set; } = new();
    public System.Collections.Generic.List<int> NodeGroups { get; set; } = new();
    public int Width { get; set; }
    public int Height { get; set; }
    public ulong MapSeed { get; set; }
    public int Symmetry { get; set; }

    public static RecordingManifest Capture(World w, MatchSetup setup = null)
    {
        var assembly = typeof(Simulation).Assembly;
        // A missing attribute leaves an empty version, and Revision then becomes "unknown".
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        // The exact strings hashed below are the ones stored, so each checksum covers the stored
        // text byte for byte.
        string balanceJson = JsonSerializer.Serialize(w.Data.Balance, GameData.JsonOptions);
        string unitsJson = JsonSerializer.Serialize(new UnitsFile
        {
            Units = w.Data.UnitList.ToList(), Flyers = w.Data.Flyers.Values.ToList()
        }, GameData.JsonOptions);

        return new RecordingManifest
        {
            BuildVersion = version,
            Revision = version.Split('+', 2).ElementAtOrDefault(1) ?? "unknown",
            ModuleId = assembly.ManifestModule.ModuleVersionId.ToString(),
            BalanceJson = balanceJson,
            UnitsJson = unitsJson,
            BalanceSha256 = Hash(balanceJson),
            UnitsSha256 = Hash(unitsJson),
            Setup = setup ?? new MatchSetup
            {
                Seed = w.Layout.Seed,
                CountdownSeconds = w.Countdown,
                Players = w.Players.Select(p => new PlayerSetup { Name = p.Name, Team = p.Team, ColorIndex = p.ColorIndex }).ToList()
            },
            Width = w.Map.Width,
            Height = w.Map.Height,
            Land = w.Map.Land.ToArray(),
            MapSeed = w.Layout.Seed,
            Symmetry = w.Layout.Symmetry,
            CoreSpots = w.Layout.CoreSpots.Select(p => new[] { p.X, p.Y }).ToList(),
            Nodes = w.Layout.Nodes.Select(p => new[] { p.X, p.Y }).ToList(),
            NodeGroups = w.Layout.NodeGroups.ToList()
        };
    }

    public static RecordingManifest FromHeader(JsonElement header)
    {
        // A header with no manifest field gives null instead of an error.
        if (!header.TryGetProperty("manifest", out var element)) return null;
        var manifest = GameData.Parse<RecordingManifest>(element.GetRawText(), "recording manifest");
        if (manifest.Version != 1) throw new InvalidDataException($"Unsupported recording manifest version {manifest.Version}.");
        // Data snapshots are the trust boundary. A bad checksum stops replay from using anything
        // other than the exact JSON that generated the recording.
        if (Hash(manifest.BalanceJson) != manifest.BalanceSha256 || Hash(manifest.UnitsJson) != manifest.UnitsSha256)
            throw new InvalidDataException("Recording data snapshot checksum mismatch.");
        return manifest;
    }

    public GameData LoadData() => GameData.Load(BalanceJson, UnitsJson);

    public MapLayout LoadLayout()
    {
        // Validate the JSON-derived map before starting a replay.
        if (Width <= 0 || Height <= 0 || (long)Width * Height != Land.Length
            || CoreSpots.Any(p => p.Length != 2) || Nodes.Any(p => p.Length != 2))
            throw new InvalidDataException("Invalid recording map snapshot.");
        // Land is copied into a fresh grid before islands are labelled, so the manifest's own
        // array stays unchanged.
        var map = new MapGrid(Width, Height); Land.CopyTo(map.Land, 0); map.LabelIslands(1);
        return new MapLayout
        {
            Grid = map, Seed = MapSeed, Symmetry = Symmetry,
            CoreSpots = CoreSpots.Select(p => (p[0], p[1])).ToList(),
            Nodes = Nodes.Select(p => (p[0], p[1])).ToList(), NodeGroups = NodeGroups.ToList()
        };
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the string and returns lowercase hex, the same form Capture stores
    /// and FromHeader compares.
    /// </summary>
    public static string Hash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
}
