/*
 * Runs the client side of a networked match. It joins a host through NetLink, greets the host once
 * that peer connects, and turns each incoming packet into phase changes, stored state and events.
 * Phase moves from Connecting to Lobby on Welcome, then to Starting on MatchStart, which builds a
 * mirror world, then to InMatch on the first Tick, which hands that mirror to the GameSession.
 * Closed is final. Every outgoing packet is one message-type byte followed by fields written with
 * BinaryWriter. _Process must run each frame because it polls the link, counts down pause timers
 * and sends pings.
 */
using Godot;
using Godot.Collections;
using Seldera.Client;
using Seldera.Sim;
using Seldera.Sim.Net;
using System;
using System.Collections.Generic;
using System.IO;

namespace Seldera.Client;

public partial class NetClient : Node, INetSession, ILobbySession
{
    public enum ClientPhase { Connecting, Lobby, Starting, InMatch, Closed }

    private GameSession _session;
    private string _name = "";
    private float _speed = 1f;
    /// <summary>
    /// Stays -1 until MatchStart supplies the id used when the session starts.
    /// </summary>
    private int _playerId = -1;
    private double _pingTimer;
    private int _rtt;

    private readonly NetLink _link = new();
    private World _firstMirror;
    private NetStatus _status = new();

    public int PeerId { get; private set; }
    public int MyPeer => PeerId;
    public LobbyState Lobby { get; private set; }

    public ClientPhase Phase { get; private set; }
    public bool InMatch => Phase == ClientPhase.InMatch;
    public bool IsLeader => Lobby != null && Lobby.LeaderPeer == PeerId;
    public NetStatus Status => _status;
    public int PingMs => _rtt;

    public event Action Welcomed;
    public event Action LobbyChanged;
    public event Action MatchEntered;
    public event Action<string> Notice;
    public event Action<string> Closed;

    public Error Connect(GameSession session, string address, int port, string name)
    {
        _session = session;
        _name = name;
        _link.Received += (_, data) => OnReceived(data);
        _link.PeerConnected += id =>
        {
            // Only peer 1, the host, triggers Hello, which carries the protocol version and the
            // player name.
            if (id == 1) Send(w => { w.Write((byte)Msg.Hello); w.Write(NetProtocol.Version); w.Write(_name); });
        };
        _link.ConnectionLost += () =>
        {
            // The message depends on the phase when the link drops: a loss while still Connecting
            // means the host was never reached.
            var reason = Phase switch
            {
                ClientPhase.Connecting => $"Couldn't reach {address}:{port}",
                ClientPhase.Lobby => "The host closed the game",
                _ => "Lost connection to the host",
            };
            Close(reason);
        };
        var err = _link.Join(address, port);
        GD.Print($"Joining {address}:{port}: {err}");
        return err;
    }

    public override void _Process(double delta)
    {
        _link.Poll();
        // Timers and pings begin only after Welcome; once closed, the node only keeps polling the
        // link.
        if (Phase is ClientPhase.Closed or ClientPhase.Connecting) return;
        if (_status.Paused)
        {
            // ResumeIn and each waiting player's seconds count down locally between Status
            // packets, clamped at zero; the next Status replaces them wholesale.
            _status.ResumeIn = Math.Max(0, _status.ResumeIn - delta);
            for (var i = 0; i < _status.Waiting.Count; i++)
                _status.Waiting[i] = (_status.Waiting[i].Player, Math.Max(0, _status.Waiting[i].Seconds - delta));
        }
        _pingTimer -= delta;
        if (_pingTimer > 0) return;
        // Pings go out once a second, carrying the local send time in milliseconds and the last
        // measured round trip.
        _pingTimer = 1;
        Send(w =>
        {
            w.Write((byte)Msg.Ping);
            w.Write((long)Time.GetTicksMsec());
            w.Write(_rtt);
        });
    }

    public override void _ExitTree() => _link.Close();

    /// <summary>
    /// The seat is narrowed to a byte, so only its low 8 bits are sent.
    /// </summary>
    public void TakeSeat(int seat) => Send(w => { w.Write((byte)Msg.TakeSeat); w.Write((byte)seat); });
    public void SetAi(int seat, string spec) => Send(w => { w.Write((byte)Msg.SetAi); w.Write((byte)seat); w.Write(spec); });

    public void Configure(LobbyMode mode, string seed, float speed)
        => Send(w => { w.Write((byte)Msg.LobbyConfig); w.Write((byte)mode); w.Write(seed); w.Write(speed); });
    public void StartMatch() => Send(w => w.Write((byte)Msg.Start));
    public void RequestPause(bool pause) => Send(w => { w.Write((byte)Msg.Pause); w.Write(pause); });
    public void DropWaiting() => Send(w => w.Write((byte)Msg.Drop));
    public void SendChat(string text, bool teamOnly)
        => Send(w => { w.Write((byte)Msg.Chat); w.Write(teamOnly); w.Write(text); });
    /// <summary>
    /// Coordinates are sent as shorts, so values outside -32768..32767 wrap.
    /// </summary>
    public void SendMarker(int x, int y)
        => Send(w => { w.Write((byte)Msg.Marker); w.Write((short)x); w.Write((short)y); });

    /// <summary>
    /// Unlike Close, this also ends a running match and frees the node, and it does not raise
    /// Closed.
    /// </summary>
    public void Leave()
    {
        _link.Close();
        if (InMatch) _session.EndMatch();
        Phase = ClientPhase.Closed;
        QueueFree();
    }

    /// <summary>
    /// Passed to the session at StartClient as its command sender; the codec's bytes follow a
    /// Msg.Command prefix.
    /// </summary>
    private void SendCommand(Command c)
    {
        var body = CommandCodec.Encode(c);
        var packet = new byte[body.Length + 1];
        packet[0] = (byte)Msg.Command;
        body.CopyTo(packet, 1);
        _link.SendToHost(packet);
    }

    private void Send(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        write(new BinaryWriter(ms));
        _link.SendToHost(ms.ToArray());
    }

    private void Close(string reason)
    {
        // The guard makes Close run once, so Closed fires once even if a Reject is followed by
        // ConnectionLost.
        if (Phase == ClientPhase.Closed) return;
        Phase = ClientPhase.Closed;
        _link.Close();
        Closed?.Invoke(reason);
    }

    private void OnReceived(byte[] data)
    {
        if (data.Length == 0 || Phase == ClientPhase.Closed) return;
        // The reader starts after byte 0, the message type, which Handle reads from data directly.
        using var r = new BinaryReader(new MemoryStream(data, 1, data.Length - 1));
        try { Handle(data, r); }
        catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or IOException or FormatException or ArgumentException)
        {
            GD.PrintErr("Bad packet from the host: " + ex.Message);
            Close("The host sent data this build can't read");
        }
    }

    private void Handle(byte[] data, BinaryReader r)
    {
        switch ((Msg)data[0])
        {
            // A Welcome outside Connecting falls through the switch and is ignored.
            case Msg.Welcome when Phase == ClientPhase.Connecting:
                PeerId = r.ReadInt32();
                Phase = ClientPhase.Lobby;
                Welcomed?.Invoke();
                break;
            case Msg.Reject:
                Close(r.ReadString());
                break;
            case Msg.Lobby:
                Lobby = LobbyState.Decode(r);
                LobbyChanged?.Invoke();
                break;
            case Msg.MatchStart when Phase == ClientPhase.Lobby:
            {
                _playerId = r.ReadInt32();
                // The match payload is what remains after the type byte and the 4-byte player id:
                // a 100-byte packet yields ReadBytes(95).
                var m = MatchStart.Decode(r.ReadBytes(data.Length - 1 - 4));
                GameData gameData;
                try
                {
                    gameData = GameData.Load(m.BalanceJson, m.UnitsJson);
                }
                catch (Exception ex)
                {
                    Close("The host's data files didn't load: " + ex.Message);
                    break;
                }
                // The mirror is held until the first Tick arrives; a Tick seen in Lobby is
                // dropped.
                _firstMirror = World.CreateMirror(gameData, m.Setup, m.Layout);
                _speed = m.Speed;
                Phase = ClientPhase.Starting;
                break;
            }
            case Msg.Tick:
            {
                if (Phase == ClientPhase.Starting)
                {
                    var mirror = _firstMirror;
                    // The first tick's payload, after the type byte, is applied to the fresh
                    // mirror after Predict. Only then does the session start with it.
                    WorldSync.Predict(mirror);
                    WorldSync.Apply(mirror, data.AsSpan(1).ToArray());
                    _firstMirror = null;
                    Phase = ClientPhase.InMatch;
                    _session.StartClient(mirror, _playerId, this, SendCommand, _speed);
                    MatchEntered?.Invoke();
                    break;
                }
                if (Phase == ClientPhase.InMatch)
                    _session.ReceiveDelta(data.AsSpan(1).ToArray());
                break;
            }
            case Msg.Status:
                _status = NetStatus.Decode(r);
                break;
            case Msg.Pong:
                // The Pong echoes the ping's send time, so a ping sent at 5000 ms and answered at
                // 5042 ms gives 42.
                _rtt = (int)((long)Time.GetTicksMsec() - r.ReadInt64());
                break;
            case Msg.Notice:
                Notice?.Invoke(r.ReadString());
                break;
            // Chat lines and markers are dropped unless a match is running.
            case Msg.ChatLine when Phase == ClientPhase.InMatch:
                _session.AddChat(ChatLine.Decode(r));
                break;
            case Msg.MarkerShown when Phase == ClientPhase.InMatch:
                _session.AddMarker(Marker.Decode(r));
                break;
        }
    }
}
