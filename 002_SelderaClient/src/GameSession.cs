using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Ai;
using Seldera.Sim.Net;
using Seldera.Sim.Scenarios;
using Seldera.Sim.Telemetry;

namespace Seldera.Client
{
    /// <summary>
    /// Owns the current match: a local hot-seat/AI simulation, or a network session where the host runs the
    /// authoritative simulation and clients mirror the players' view. UI talks to <see cref="Send"/> and
    /// <see cref="World"/> only, so the code is the same in every mode.
    /// </summary>
    public partial class GameSession : Node
    {
        public enum SessionMode { Local, Host, Client }

        private World? _world;
        private double _accumulator;
        private Action<World, IReadOnlyList<SimEvent>>? _afterHostTick;
        private Action<Command>? _sendToHost;
        private const double AutosaveSeconds = 60;
        private double _nextAutosave;
        private string _recordingPath = "";
        private readonly List<SimEvent> _batch = new();
        private readonly Queue<byte[]> _deltas = new();
        private readonly List<AgentDriver> _agents = new();

        /// <summary>Commands sent to the host that it hasn't acknowledged yet.</summary>
        public List<Command> Pending { get; } = new();

        public SessionMode Mode { get; private set; } = SessionMode.Local;
        public bool IsNetworked => Mode != SessionMode.Local;
        public Simulation? Sim { get; private set; }
        public ScenarioRuntime? Scenario => Sim?.Scenario;
        public ScenarioCommsPlayer? Comms { get; private set; }
        public bool BriefingOpen { get; private set; }
        public ScenarioPoint? ObjectiveMarker { get; set; }
        public bool PresentationPaused =>
            BriefingOpen || (Comms?.IsBlocking ?? false);
        public void BeginScenario()
        {
            // This runs once only: after the briefing closes, later calls return at once.
            if (!BriefingOpen || Scenario is not { } s) return;
            BriefingOpen = false;
            Comms?.Begin(s, World.Time);
        }

        /// <summary>
        /// This is only valid while HasMatch is true.
        /// </summary>
        public World World => _world!;
        public bool HasMatch => _world != null;
        public GameData Data => World.Data;

        public INetSession? Net { get; private set; }
        public int LocalPlayerId { get; set; }
        public bool Spectating { get; set; }
        public Player LocalPlayer => World.PlayerById(LocalPlayerId);

        public float Alpha { get; private set; }

        public bool Paused { get; set; }
        /// <summary>
        /// In a network session only the server's pause state counts. The local flag and briefing
        /// pauses are ignored there.
        /// </summary>
        public bool IsPaused => IsNetworked ? Net?.Status.Paused ?? false : Paused || PresentationPaused;
        public void TogglePause()
        {
            // Pause can't be toggled while a briefing or blocking message holds the game, so the
            // player can't resume over it.
            if (PresentationPaused) return;
            if (Net != null) Net.RequestPause(!IsPaused);
            else Paused = !Paused;
        }

        public static readonly float[] SpeedSteps = { 0.25f, 0.5f, 1f, 1.5f, 2f, 4f };
        /// <summary>
        /// Index 2 is the 1x entry of SpeedSteps.
        /// </summary>
        private int _speedIndex = 2;
        private float _netSpeed = 1f;
        public float Speed => IsNetworked ? _netSpeed : SpeedSteps[_speedIndex];
        public void ChangeSpeed(int delta)
        {
            if (IsNetworked) return; // a server drives a single shared speed
            _speedIndex = Math.Clamp(_speedIndex + delta, 0, SpeedSteps.Length - 1);
        }

        public List<ChatLine> Chat { get; } = new();
        public event Action<ChatLine>? ChatReceived;
        private readonly MarkerLimiter _localMarkers = new();
        public void AddChat(ChatLine line) { Chat.Add(line); ChatReceived?.Invoke(line); }
        public void SendChat(string text, bool teamOnly) => Net?.SendChat(text, teamOnly);

        /// <summary>Raised for every marker, including your own, so the map can draw it once from the broadcast.</summary>
        public event Action<Marker>? MarkerReceived;
        public void AddMarker(Marker m) => MarkerReceived?.Invoke(m);
        public void SendMarker(int x, int y)
        {
            if (!HasMatch) return;
            // Nothing is drawn here in a network session. The marker appears when the broadcast
            // comes back through AddMarker.
            if (Net != null) { Net.SendMarker(x, y); return; }

            var now = Godot.Time.GetTicksMsec() / 1000.0;
            if (_localMarkers.Allow(LocalPlayerId, now, LocalPlayer.Eliminated))
                AddMarker(new Marker(LocalPlayerId, x, y));
        }


        /// <summary>Raised once per rendered frame with everything that happened since the previous one.</summary>
        public event Action<IReadOnlyList<SimEvent>>? EventsReceived;

        /// <summary>Raised once a match is fully installed, so viewers can be attached at the right time.</summary>
        public event Action? MatchStarted;

        public MatchRecorder? Recorder { get; private set; }
        public static string TelemetryDir => ProjectSettings.GlobalizePath("user://telemetry");

        public bool IsComputer(int playerId) => _agents.Any(a => a.PlayerId == playerId);

        // Each agent's first decision is staggered so they don't all act on the same frame.
        public void AddAgent(IAgent agent, int playerId, string spec, AgentOptions options)
        {
            const double reactionSeconds = 0.5, stagger = 0.2;
            // With a 0.2 s stagger, the third agent added makes its first decision at 0.4 s.
            double wake = _agents.Count * stagger;
            _agents.Add(new AgentDriver(agent, playerId, reactionSeconds, wake) { Background = true });
            Recorder?.RecordAgent(playerId, spec, options, reactionSeconds, wake);
        }

        private void StartRecording(string label, MatchSetup? setup = null)
        {
            Recorder = new MatchRecorder(Sim!.World, label, 15, setup, Scenario?.Definition);
            Recorder.Attach(Sim);
            // The name has one-second resolution, so two recordings started in the same second get
            // the same path.
            _recordingPath = Path.Combine(TelemetryDir, $"match_{DateTime.Now:yyyyMMdd_HHmmss}.jsonl");
            // This is compared against World.Time, so autosaves follow simulation time, not
            // wall-clock time.
            _nextAutosave = AutosaveSeconds;
        }

        /// <summary>Writes the current log out. The autosave is silent; the final one isn't, since that's the
        /// one a player will hear about.</summary>
        public void SaveRecording(bool final = true)
        {
            // Matches shorter than 20 seconds of world time are never written, not even by the
            // final save.
            if (Recorder == null || _world == null || _world.Time < 20) return;
            try
            {
                if (final) Recorder.Snapshot(_world);
                Recorder.Save(_recordingPath);
                if (final) GD.Print("Match log saved: " + _recordingPath);
            }
            catch (System.Exception e) { GD.PrintErr("Couldn't save the match log: " + e.Message); }
        }

        public override void _ExitTree() => SaveRecording();  // leaving mid-match still keeps the log

        public void StartMatch(GameData data, MatchSetup setup, MapLayout? layout = null)
        {
            Begin(SessionMode.Local, null);
            Sim = new Simulation(data, setup, layout);
            _world = Sim.World;
            LocalPlayerId = 0;
            StartRecording("hot-seat", setup);
            MatchStarted?.Invoke();
        }

        public void StartScenario(
            GameData data, ScenarioDefinition definition,
            IReadOnlySet<string>? completed = null, string? callsign = null,
            CampaignManifest? campaign = null)
        {
            // The scenario is built before Begin, so if Create throws, the current match is left
            // as it was.
            var scenario = ScenarioRuntime.Create(data, definition);
            Begin(SessionMode.Local, null);
            Sim = scenario;
            _world = scenario.World;
            LocalPlayerId = definition.Player;
            Comms = new ScenarioCommsPlayer(
                definition.Presentation,
                completed,
                callsign,
                campaign,
                definition.Id,
                Campaigns.Flags());
            Comms.IntermissionCompleted += Campaigns.AcknowledgeIntermission;
            Comms.FlagSet += Campaigns.SetFlag;
            BriefingOpen = true;
            StartRecording(definition.Title, definition.Setup);
                MatchStarted?.Invoke();
            }
        /// <summary>Host side: owns the authoritative simulation and broadcasts per-player deltas.</summary>
        public void StartHost(Simulation sim, int localPlayerId, INetSession net,
            Action<World, IReadOnlyList<SimEvent>> afterTick, float speed, MatchSetup setup)
        {
            Begin(SessionMode.Host, net);
            _netSpeed = speed;
            Sim = sim;
            _world = sim.World;
            // A negative id marks a dedicated server. It is clamped so LocalPlayer still resolves,
            // while the recording label below uses the raw value.
            LocalPlayerId = Math.Max(0, localPlayerId);
            _afterHostTick = afterTick;
            StartRecording(localPlayerId < 0 ? "dedicated server" : "host", setup);
                MatchStarted?.Invoke();
            }
        /// <summary>Client side: presents <paramref name="mirror"/> and forwards commands to the host.</summary>
        public void StartClient(World mirror, int localPlayerId, INetSession net, Action<Command> sendToHost, float speed)
        {
            Begin(SessionMode.Client, net);
            _netSpeed = speed;
            _world = mirror;
            LocalPlayerId = localPlayerId;
            _sendToHost = sendToHost;
                MatchStarted?.Invoke();
            }
        /// <summary>
        /// The previous match's log is saved before the recorder is dropped. Begin also resets the
        /// net speed to 1, so callers set the speed after calling it.
        /// </summary>
        private void Begin(SessionMode mode, INetSession? net)
        {
            SaveRecording();
            Recorder = null;
            Comms = null;
            BriefingOpen = false;
            ObjectiveMarker = null;
            _agents.Clear();
            Mode = mode; Net = net; Sim = null; _world = null;
            _afterHostTick = null; _sendToHost = null;
            _deltas.Clear(); Pending.Clear(); Chat.Clear();
            _accumulator = 0; Alpha = 0; Paused = false; Spectating = false;_netSpeed = 1f;
        }

        public void EndMatch() => Begin(SessionMode.Local, null);

        public void Send(Command cmd)
        {
            if (_world?.Started == false || Spectating || PresentationPaused || Scenario?.Finished == true) return;
            // A scenario has one commander: only the local player's commands are accepted.
            if (Scenario is not null && cmd.PlayerId != LocalPlayerId) return;
            if (Mode == SessionMode.Client)
            {
                Pending.Add(cmd);          // predict: show it before the host acknowledges
                _sendToHost?.Invoke(cmd);
            }
            else Sim?.Enqueue(cmd);
        }

        /// <summary>Host side: a command that arrived from a connected client/peer.</summary>
        public void EnqueueRemote(Command cmd) => Sim?.Enqueue(cmd);
        public void ReceiveDelta(byte[] delta) => _deltas.Enqueue(delta);

        public override void _Process(double delta)
        {
            if (_world == null) return;
            if (Scenario is { } scenario)
                Comms?.Sync(scenario, World.Time);
            Comms?.Update(delta);
            // The same list is cleared and refilled every frame, so EventsReceived handlers must
            // not keep it after the call returns.
            _batch.Clear();
            if (Mode == SessionMode.Client) PlayDeltas(delta);
            else StepSim(delta);
            if (_batch.Count > 0) EventsReceived?.Invoke(_batch);
        }

        private void StepSim(double delta)
        {
            if (Sim == null || IsPaused || Scenario?.Finished == true) return;
            double dt = World.Dt;
            // A frame's real time is capped at 0.25 s before scaling, so a 2 s stall at speed 2
            // adds only 0.5 s of simulation time rather than 4 s.
            _accumulator += Math.Min(delta, 0.25) * Speed;   // cap catch-up bursts after a stall
            int steps = 0;
            // At most 8 ticks run per frame. Any time left over stays in the accumulator and is
            // worked off on later frames.
            while (_accumulator >= dt && steps < 8)
            {
                // Agents read the world as it stands and queue their commands before the tick.
                foreach (var agent in _agents) agent.Update(Sim);
                Sim.Step();
                // The events are collected into a list once, because the host callback, the
                // recorder, the game-over check and the frame batch all read them.
                var ticked = World.DrainEvents().ToList();
                _afterHostTick?.Invoke(World, ticked);
                Recorder?.Tick(World, ticked);

                // Saving is a full serialise and a disk write, so it happens on a timer and the moment a match
                // ends, never every tick. A long match still keeps most of its log.
                if (ticked.Any(e => e is GameOverEvent)) SaveRecording();
                else if (Recorder != null && World.Time >= _nextAutosave) { SaveRecording(final: false); _nextAutosave = World.Time + AutosaveSeconds; }
                _batch.AddRange(ticked);
                _accumulator -= dt;
                steps++;
                if (Scenario is { } activeScenario)
                    Comms?.Sync(activeScenario, World.Time);
                if (PresentationPaused)
                {
                    // The simulation must not advance while the player is still reading a briefing or message.
                    _accumulator = 0;
                    break;
                }
            }
            Alpha = (float)(_accumulator / dt);
        }

        private void PlayDeltas(double delta)
        {
            double dt = World.Dt;
            _accumulator += Math.Min(delta, 0.25) * Speed;
            // A delta is applied when a tick's worth of time has built up. It is also applied when
            // more than 3 are queued, so a client that falls behind catches up, at most 16 per
            // frame.
            for (int i = 0; _deltas.Count > 0 && (_accumulator >= dt || _deltas.Count > 3) && i < 16; i++)
            {
                ApplyDelta(_deltas.Dequeue());
                // The backlog path can apply a delta with less than a tick accumulated, so the
                // remainder is floored at zero.
                _accumulator = Math.Max(0, _accumulator - dt);
            }
            // If we ran dry, hold the last frame rather than extrapolating past the snapshot we have.
            if (_deltas.Count == 0) _accumulator = Math.Min(_accumulator, dt);
            Alpha = (float)Math.Clamp(_accumulator / dt, 0, 1);
        }

        private void ApplyDelta(byte[] delta)
        {
            WorldSync.Predict(World);
            var events = WorldSync.Apply(World, delta);
            foreach (var e in events)
                if (e is CommandResultEvent r && r.PlayerId == LocalPlayerId && Pending.Count > 0)
                    Pending.RemoveAt(0);
            _batch.AddRange(events);
        }
    }
}
