/*
 * Runs the host side of a networked match. It passes MaxClients to a NetLink, runs the shared
 * lobby, starts the simulation, and streams each peer its own world deltas. Incoming packets go
 * from _link.Received to OnReceived, which dispatches on the first byte. Lobby actions count only
 * before the match, and leader-only actions only from Lobby.LeaderPeer. Start must run first,
 * because it sets _session and subscribes to the link's events. _Process must then run every frame
 * to poll the link, expire silent connections and drive MatchControl. In dedicated mode the host
 * holds no seat, and it returns to an empty lobby once every peer of a match has gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Ai;
using Seldera.Sim.Net;

namespace Seldera.Client;

/// <summary>
/// Owns the listening socket and runs the lobby and the match for every peer.
/// </summary>
public partial class NetHost : Node, INetSession, ILobbySession
{
	/// <summary>
	/// HostPeer is the lobby id of the local host when not dedicated. Names over MaxNameLength and
	/// seeds over MaxSeedLength are cut, not refused.
	/// </summary>
	const int HostPeer = 1, MaxClients = 7, MaxNameLength = 20, MaxSeedLength = 32;

	// Silent connections are dropped.
	const double HelloSeconds = 10;

	// Commands are bursts (2 ticks of a large group); chat allows a short buffer
	// without turning spam into a download attack.
	const int CommandBurst = 30;
	const int ChatBurst = 5;
	const double ChatWindowSeconds = 10;

	readonly NetLink _link = new();
	readonly Dictionary<int, Peer> _peers = [];
	readonly MarkerLimiter _markers = new();
	GameSession _session = null!;
	bool _dedicated;
	string _hostName = "";
	int _localPlayer = -1;
	MatchControl? _control;
	double _statusTimer;

	/// <summary>
	/// Godot's engine milliseconds as seconds; the hello timeout, both rate limits and the marker
	/// limiter all read this same clock.
	/// </summary>
	static double Now => Time.GetTicksMsec() / 1000.0;

	sealed class Peer
	{
		public int Id;
		public string Name = "";
		public int Player = -1;             // -1 until the match starts
		public PeerPhase Phase;
		/// <summary>
		/// Created in BeginMatch for each seated joined peer; AfterTick skips peers where it is
		/// still null.
		/// </summary>
		public WorldReplicator? Replicator;
		public readonly RateLimit Commands = new(CommandBurst, 1.0);
		public readonly RateLimit Chat = new(ChatBurst, ChatWindowSeconds);
		/// <summary>
		/// Taken from the client's own Ping packet, not measured here, and copied into
		/// Status.PingMs every frame.
		/// </summary>
		public int RttMs;
		public double ConnectedAt;
	}

	enum PeerPhase { Connecting, Joined, Gone }

	public event Action? LobbyChanged;
	public event Action? MatchEntered;
	public event Action<string>? Notice;

	LobbyState ILobbySession.Lobby => Lobby;

	public LobbyState Lobby { get; } = new();

	/// <summary>
	/// A dedicated host reports peer 0 and is never leader, matching Start, which seats HostPeer
	/// and makes it leader only when not dedicated.
	/// </summary>
	public int MyPeer => _dedicated ? 0 : HostPeer;
	public int Port { get; private set; }
	public bool InMatch => _control != null;
	public bool IsLeader => !_dedicated;
	public NetStatus Status => _control?.Status ?? new NetStatus();
	public int PingMs => 0;

	/// <summary>
	/// If hosting fails, the method returns before subscribing to link events, so no handlers are
	/// attached. Each new connection starts as a Connecting Peer stamped with Now.
	/// </summary>
	public Error Start(GameSession session, int port, string hostName, bool dedicated = false)
	{
		_session = session;
		_dedicated = dedicated;
		_hostName = hostName;
		Port = port;
		Error error = _link.Host(port, MaxClients);
		if (error != Error.Ok) return error;
		_link.PeerConnected += id => _peers[id] = new Peer { Id = id, ConnectedAt = Now };
		_link.PeerDisconnected += OnPeerLeft;
		_link.Received += OnReceived;
		if (!dedicated)
		{
			Lobby.LeaderPeer = HostPeer;
			Lobby.SeatAnywhere(HostPeer, hostName);
		}
		GD.Print($"Hosting on port {port}{(dedicated ? " (dedicated)" : "")}");
		return Error.Ok;
	}

	public override void _Process(double delta)
	{
		// Polling first lets Hello packets that arrived this frame be handled before the timeout
		// check.
		_link.Poll();
		DropSilentConnections();
		if (_control == null) return;
		bool transitionAvailable = _control.Update(delta);
		foreach (Peer peer in _peers.Values)
			if (peer.Player >= 0) _control.Status.PingMs[peer.Player] = peer.RttMs;
		_statusTimer -= delta;
		// A state transition is broadcast at once; while paused, status is resent whenever the
		// one-second timer set by BroadcastStatus runs out.
		if (transitionAvailable || (_control.Status.Paused && _statusTimer <= 0))
			BroadcastStatus();
	}

	public override void _ExitTree() => _link.Close();

	void DropSilentConnections()
	{
		double now = Now;
		// Ids are collected first because removing from _peers while enumerating it would throw.
		// Example: a peer connected at 100.0 s and still Connecting at 110.1 s is kicked.
		List<int>? dropped = null;
		foreach (Peer peer in _peers.Values)
			if (peer.Phase == PeerPhase.Connecting && now - peer.ConnectedAt > HelloSeconds)
				(dropped ??= []).Add(peer.Id);
		if (dropped == null) return;
		foreach (int id in dropped)
		{
			_peers.Remove(id);
			_link.Kick(id);
		}
	}

	// ----- lobby -----

	public void TakeSeat(int seat)
	{
		// A dedicated host has no local seat, so its own seat and AI requests are ignored.
		if (InMatch || _dedicated) return;
		if (Lobby.Seat(HostPeer, _hostName, seat)) BroadcastLobby();
	}

	public void SetAi(int seat, string spec)
	{
		if (InMatch || _dedicated) return;
		ApplyAi(seat, spec);
	}

	public void Configure(LobbyMode mode, string seed, float speed)
	{
		// Unlike TakeSeat, this also works on a dedicated host.
		if (InMatch) return;
		ApplyConfig(mode, seed, speed);
	}

	public void StartMatch()
	{
		if (InMatch) return;
		string? problem = Lobby.StartProblem();
		if (problem != null) { Notice?.Invoke(problem); return; }
		BeginMatch();
	}

	// ----- match -----

	public void RequestPause(bool pause)
	{
		// _localPlayer is -1 when the host has no player, so it cannot pause, chat or place
		// markers.
		if (_control == null || _localPlayer < 0) return;
		string? denied = _control.Request(_localPlayer, pause);
		if (denied != null) { Notice?.Invoke(denied); return; }
		BroadcastStatus();
	}

	public void DropWaiting()
	{
		if (_control == null) return;
		_control.DropWaiting();
		BroadcastStatus();
	}

	/// <summary>Locally typed text is relayed like anyone else's.</summary>
	public void SendChat(string text, bool teamOnly)
	{
		if (_control == null || _localPlayer < 0) return;
		Relay(_localPlayer, teamOnly, text);
	}

	public void SendMarker(int x, int y)
	{
		if (_control == null || _localPlayer < 0) return;
		RelayMarker(_localPlayer, x, y);
	}

	public void Leave()
	{
		_link.Close();
		_session.EndMatch();
		QueueFree();
	}

	// ----- packets -----

	void OnReceived(int from, byte[] data)
	{
		// Empty packets and packets from ids no longer in _peers are ignored. The reader starts
		// after byte 0, which holds the message type.
		if (data.Length == 0 || !_peers.TryGetValue(from, out Peer? peer)) return;
		using var reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
		var type = (Msg)data[0];
		try
		{
			// Until a Hello succeeds, and again once a peer is Gone, every message other than
			// Hello is dropped.
			if (peer.Phase != PeerPhase.Joined && type != Msg.Hello) return;
			switch (type)
			{
				case Msg.Hello:
					OnHello(peer, reader.ReadInt32(), reader.ReadString());
					break;
				case Msg.TakeSeat:
					if (!InMatch && Lobby.Seat(peer.Id, peer.Name, reader.ReadByte())) BroadcastLobby();
					break;
				case Msg.SetAi:
					if (!InMatch && Lobby.LeaderPeer == peer.Id) ApplyAi(reader.ReadByte(), reader.ReadString());
					break;
				case Msg.LobbyConfig:
					if (!InMatch && Lobby.LeaderPeer == peer.Id)
					{
						var mode = (LobbyMode) reader.ReadByte();
						// An undefined mode byte becomes an InvalidDataException, caught below
						// like any malformed packet.
						if (!Enum.IsDefined(mode)) throw new InvalidDataException("Unknown lobby mode.");
						ApplyConfig(mode, reader.ReadString(), reader.ReadSingle());
					}
					break;
				case Msg.Start:
					if (!InMatch && Lobby.LeaderPeer == peer.Id)
					{
						string? problem = Lobby.StartProblem();
						if (problem != null) SendNotice(peer.Id, problem);
						else BeginMatch();
					}
					break;
				case Msg.Command:
					// Commands from a dropped player or beyond the burst limit are discarded. The
					// player index comes from the peer record, so a client cannot act for another
					// player. ReadBytes takes the whole rest of the packet.
					if (_control != null && peer.Player >= 0 && !_control.Status.Dropped[peer.Player] && peer.Commands.Allow(Now))
						_session.EnqueueRemote(CommandCodec.Decode(reader.ReadBytes(data.Length - 1), peer.Player));
					break;
				case Msg.Pause:
					if (_control != null && peer.Player >= 0)
					{
						string? refused = _control.Request(peer.Player, reader.ReadBoolean());
						if (refused != null) SendNotice(peer.Id, refused);
						else BroadcastStatus();
					}
					break;
				case Msg.Chat:
					if (_control != null && peer.Player >= 0 && peer.Chat.Allow(Now))
						Relay(peer.Player, reader.ReadBoolean(), reader.ReadString());
					break;
				case Msg.Marker:
					if (_control != null && peer.Player >= 0)
						RelayMarker(peer.Player, reader.ReadInt16(), reader.ReadInt16());
					break;
				case Msg.Drop:
					if (_control != null && Lobby.LeaderPeer == peer.Id) DropWaiting();
					break;
				case Msg.Ping:
					// The client sends its timestamp and its last measured round trip; only the
					// timestamp is echoed back in the Pong.
					long sent = reader.ReadInt64();
					peer.RttMs = reader.ReadInt32();
					var bw = new BinaryWriter(new MemoryStream());
					bw.Write((byte) Msg.Pong); bw.Write(sent);
					_link.Send(peer.Id, ((MemoryStream) bw.BaseStream).ToArray());
					break;
			}
		}
		catch (Exception error) when (error is EndOfStreamException or InvalidDataException or IOException or FormatException)
		{
			GD.PrintErr($"Bad packet from peer {from}: {error.Message}");
		}
	}

	void OnHello(Peer peer, int version, string name)
	{
		// Checks run in order: protocol version, then match state, then a free seat; each failure
		// rejects and kicks.
		if (version != NetProtocol.Version)
			{ Reject(peer.Id, $"Version mismatch (host {NetProtocol.Version}, you {version})"); return; }
		if (InMatch) { Reject(peer.Id, "A match is already running"); return; }
		name = ChatLine.Clean(name);
		if (name.Length > MaxNameLength) name = name[..MaxNameLength].TrimEnd();
		// A name that cleans to nothing becomes, for id 123456, "Player 456"; a 25-character name
		// keeps its first 20 characters, minus trailing spaces.
		peer.Name = name.Length == 0 ? $"Player {peer.Id % 1000}" : name;
		if (Lobby.SeatAnywhere(peer.Id, peer.Name) < 0)
			{ Reject(peer.Id, "The lobby is full"); return; }
		peer.Phase = PeerPhase.Joined;
		// Only a dedicated host starts with LeaderPeer 0, so the first peer to join there becomes
		// leader.
		if (Lobby.LeaderPeer == 0) Lobby.LeaderPeer = peer.Id;
		var writer = new BinaryWriter(new MemoryStream());
		writer.Write((byte) Msg.Welcome);
		writer.Write(peer.Id);
		_link.Send(peer.Id, ((MemoryStream) writer.BaseStream).ToArray());
		BroadcastLobby();
		Notice?.Invoke($"{peer.Name} joined");
	}

	void OnPeerLeft(int id)
	{
		if (!_peers.TryGetValue(id, out Peer? peer)) return;
		bool joined = peer.Phase == PeerPhase.Joined;
		peer.Phase = PeerPhase.Gone;
		// In the lobby a leaver is removed outright and leadership passes to HostPeer, or on a
		// dedicated host to the first occupied seat, else 0.
		if (!InMatch)
		{
			_peers.Remove(id);
			Lobby.Leave(id);
			if (Lobby.LeaderPeer == id)
				Lobby.LeaderPeer = _dedicated ? Lobby.Seats.FirstOrDefault(s => !s.Empty)?.PeerId ?? 0 : HostPeer;
			BroadcastLobby();
			if (joined) Notice?.Invoke($"{peer.Name} left");
			return;
		}
		// During a match the peer stays in _peers as Gone so its player keeps its slot. Only a
		// living player in an unfinished game counts as disconnected.
		if (peer.Player < 0) return;
		World world = _session.World;
		if (!world.GameOver && !world.Players[peer.Player].Eliminated)
		{
			_control!.Disconnected(peer.Player);
			BroadcastStatus();
		}
		Notice?.Invoke($"{peer.Name} disconnected");
		if (!_dedicated) return;
		if (Lobby.LeaderPeer == id)
		{
			Lobby.LeaderPeer = _peers.Values.FirstOrDefault(p => p.Phase == PeerPhase.Joined && p.Player >= 0)?.Id ?? 0;
			BroadcastLobby();
		}
		// On a dedicated host, once every peer is Gone, the match ends and seats and leader reset
		// so a new lobby can form.
		if (_peers.Values.All(p => p.Phase == PeerPhase.Gone))
		{
			_control = null; _peers.Clear();
			_session.EndMatch();
			foreach (LobbySeat seat in Lobby.Seats) seat.Clear();
			Lobby.LeaderPeer = 0;
			GD.Print("Everyone left; back to the lobby");
		}
	}

	// ----- game flow -----

	void ApplyAi(int seat, string spec)
	{
		// A non-empty spec is checked by building a throwaway agent; an ArgumentException means
		// the spec is refused without notice.
		if (spec.Length > 0)
		{
			try { Agents.Create(spec, new AgentOptions { Config = DataLoader.LoadAi() }); }
			catch (ArgumentException) { return; }
		}
		if (Lobby.SetAi(seat, spec, Agents.DisplayName(spec))) BroadcastLobby();
	}

	void ApplyConfig(LobbyMode mode, string seed, float speed)
	{
		seed = seed.Trim();
		// Example: a 40-character seed keeps its first 32 characters after trimming. Speed is
		// snapped by NearestSpeed.
		Lobby.Seed = seed.Length > MaxSeedLength ? seed[..MaxSeedLength] : seed;
		Lobby.Speed = LobbyState.NearestSpeed(speed);
		if (mode != Lobby.Mode)
			foreach (int peer in Lobby.SetMode(mode))
				if (peer != HostPeer) SendNotice(peer, "No seat left for you in this mode");
		BroadcastLobby();
	}

	void BeginMatch()
	{
		GameData data;
		string balance, units;
		// If the data texts fail to load, the match does not start and the lobby stays as it was.
		try
		{
			(balance, units) = DataLoader.ReadTexts();
			data = GameData.Load(balance, units);
		}
		catch (Exception error) { Notice?.Invoke($"Data error: {error.Message}"); return; }

		// A numeric seed such as "12345" is used as is; anything else, including an empty seed,
		// gets a random one.
		ulong seed = ulong.TryParse(Lobby.Seed, out ulong parsed) ? parsed : (ulong) Random.Shared.NextInt64();
		MapLayout layout = MapGenerator.Generate(data.Balance.Map, LobbyState.MapPlayers(Lobby.Mode), seed,
			Lobby.Mode == LobbyMode.TwoVsTwo ? "2v2" : null);
		(MatchSetup setup, Dictionary<int, int> peerPlayers, Dictionary<int, string> aiSeats) = Lobby.BuildSetup(seed);
		setup.CountdownSeconds = data.Balance.Rules.StartCountdownSeconds;

		// The raw balance and unit texts are sent so that every client loads the same data as the
		// host.
		byte[] start = new MatchStart(balance, units, setup, layout, Lobby.Speed).Encode();
		foreach (Peer peer in _peers.Values.Where(p => p.Phase == PeerPhase.Joined))
		{
			// A joined peer with no player in the setup is rejected instead of being left waiting.
			if (!peerPlayers.TryGetValue(peer.Id, out int player)) { Reject(peer.Id, "The match started without a seat for you"); continue; }
			peer.Player = player;
			peer.Replicator = new WorldReplicator(World.CreateMirror(data, setup, layout));
			var writer = new BinaryWriter(new MemoryStream());
			writer.Write((byte) Msg.MatchStart);
			writer.Write(player);
			writer.Write(start);
			_link.Send(peer.Id, ((MemoryStream) writer.BaseStream).ToArray());
		}

		// _control is created only after every peer has its Player, so the BroadcastStatus below
		// reaches all of them.
		_control = new MatchControl(setup.Players.Count, data.Balance.Multiplayer);
		_localPlayer = peerPlayers.TryGetValue(HostPeer, out int mine) ? mine : -1;
		_session.StartHost(new Simulation(data, setup, layout), _localPlayer, this, AfterTick, Lobby.Speed, setup);

		AiConfig ai = DataLoader.LoadAi();
		foreach ((int player, string spec) in aiSeats)
		{
			// Each AI seed is hashed from the match seed and the player index, so the same seed
			// gives the same AI behaviour.
			var options = new AgentOptions { Seed = Rng.Hash(seed, (ulong) player, 77, 0), Config = CustomAi.For(spec, ai) };
			_session.AddAgent(Agents.Create(spec, options), player, spec, options);
		}

		GD.Print($"Match started: seed {seed}, {Lobby.Mode}, {setup.Players.Count} players, speed {Lobby.Speed:0.##}×");
		BroadcastStatus();
		if (!_dedicated) MatchEntered?.Invoke();
	}

	/// <summary>After every sim tick: each connected peer sees their own fog.</summary>
	void AfterTick(World world, IReadOnlyList<SimEvent> events)
	{
		foreach (Peer peer in _peers.Values)
			if (peer.Phase == PeerPhase.Joined && peer.Replicator != null)
			{
				// Each replicator keeps its own mirror, so the deltas differ per peer. Each packet
				// is the Tick byte followed by the delta.
				byte[] snapshot = peer.Replicator.NextDelta(world, events);
				var packet = new byte[snapshot.Length + 1];
				packet[0] = (byte) Msg.Tick;
				snapshot.CopyTo(packet, 1);
				_link.Send(peer.Id, packet);
			}
	}

	void Relay(int player, bool teamOnly, string text)
	{
		// Text that cleans to nothing is not sent. ChatLine.Hears picks recipients from the
		// sender's team, each listener's team and teamOnly.
		text = ChatLine.Clean(text);
		if (text.Length == 0) return;
		World world = _session.World;
		var line = new ChatLine(player, teamOnly, world.Time, text);
		byte[] packet = line.Encode();
		int team = world.PlayerById(player).Team;
		foreach (Peer peer in _peers.Values)
			if (peer.Player >= 0 && peer.Phase == PeerPhase.Joined && ChatLine.Hears(team, world.PlayerById(peer.Player).Team, teamOnly))
				_link.Send(peer.Id, packet);
		// The host's own player gets the line directly rather than by packet.
		if (_localPlayer >= 0 && ChatLine.Hears(team, world.PlayerById(_localPlayer).Team, teamOnly))
			_session.AddChat(line);
		if (_dedicated) GD.Print($"[chat {ChatText.Clock(world.Time)}] {world.PlayerById(player).Name}{(teamOnly ? " (team)" : "")}: {text}");
	}

	void RelayMarker(int player, int x, int y)
	{
		World world = _session.World;
		Player owner = world.PlayerById(player);
		// The limiter is keyed per player and also sees whether that player is eliminated.
		if (!_markers.Allow(player, Now, owner.Eliminated)) return;
		// Example: on a map 64 wide, x = -5 becomes 0 and x = 200 becomes 63.
		var marker = new Marker(player,
			Math.Clamp(x, 0, world.Map.Width - 1),
			Math.Clamp(y, 0, world.Map.Height - 1));
		byte[] packet = marker.Encode();
		foreach (Peer peer in _peers.Values)
			if (peer.Player >= 0 && peer.Phase == PeerPhase.Joined && world.PlayerById(peer.Player).Team == owner.Team)
				_link.Send(peer.Id, packet);
		if (_localPlayer >= 0 && world.PlayerById(_localPlayer).Team == owner.Team)
			_session.AddMarker(marker);
	}

	void BroadcastLobby()
	{
		byte[] packet = Lobby.Encode();
		foreach (Peer peer in _peers.Values)
			if (peer.Phase == PeerPhase.Joined) _link.Send(peer.Id, packet);
		LobbyChanged?.Invoke();
	}

	void BroadcastStatus()
	{
		if (_control == null) return;
		// Resets the one-second timer that _Process uses to repeat status while paused.
		_statusTimer = 1;
		byte[] packet = _control.Status.Encode();
		foreach (Peer peer in _peers.Values)
			if (peer.Player >= 0 && peer.Phase == PeerPhase.Joined) _link.Send(peer.Id, packet);
	}

	void SendNotice(int peer, string text)
	{
		var writer = new BinaryWriter(new MemoryStream());
		writer.Write((byte) Msg.Notice);
		writer.Write(text);
		_link.Send(peer, ((MemoryStream) writer.BaseStream).ToArray());
	}

	void Reject(int peer, string reason)
	{
		var writer = new BinaryWriter(new MemoryStream());
		writer.Write((byte) Msg.Reject);
		writer.Write(reason);
		// The reason is sent before the kick so the client can show it; the seat is then freed.
		_link.Send(peer, ((MemoryStream) writer.BaseStream).ToArray());
		_link.Kick(peer);
		Lobby.Leave(peer);
	}

	/// <summary>How a player's situation shows next to their name.</summary>
	public static string PlayerNote(NetStatus status, int player)
	{
		// An out-of-range player gets no note, and a dropped player shows as dropped even while
		// also waiting.
		if (player < 0 || player >= status.Dropped.Length) return "";
		if (status.Dropped[player]) return "dropped";
		return status.Waiting.Any(w => w.Player == player) ? "disconnected" : "";
	}
}
