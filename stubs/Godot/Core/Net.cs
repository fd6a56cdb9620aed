// Stand-in for the Godot engine API (not the engine): PacketPeer, MultiplayerPeer and ENetMultiplayerPeer.
// Packets travel between processes over TCP sockets (reliable and ordered, as the client sends them);
// the server is peer 1 and gives each client a random id; connects, disconnects and packets surface
// on Poll, as with ENet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Godot;

public partial class PacketPeer : RefCounted
{
    public virtual int GetAvailablePacketCount() => 0;
    public virtual byte[] GetPacket() => System.Array.Empty<byte>();
    public virtual Error PutPacket(byte[] buffer) => Error.Unavailable;
}

public partial class MultiplayerPeer : PacketPeer
{
    public enum ConnectionStatus { Disconnected, Connecting, Connected }
    public enum TransferModeEnum { Unreliable, UnreliableOrdered, Reliable }

    public delegate void PeerConnectedEventHandler(long id);
    public delegate void PeerDisconnectedEventHandler(long id);

    public event PeerConnectedEventHandler PeerConnected;
    public event PeerDisconnectedEventHandler PeerDisconnected;

    /// <summary>
    /// TransferMode is stored but not used: every packet goes over TCP, reliable and in order,
    /// unlike ENet, where the unreliable modes may drop packets or deliver them out of order.
    /// </summary>
    public TransferModeEnum TransferMode { get; set; } = TransferModeEnum.Reliable;

    public virtual void Poll() { }
    public virtual void Close() { }
    public virtual void DisconnectPeer(int peer, bool force = false) { }
    public virtual ConnectionStatus GetConnectionStatus() => ConnectionStatus.Disconnected;
    public virtual int GetPacketPeer() => 0;
    public virtual int GetUniqueId() => 0;
    public virtual void SetTargetPeer(int id) { }

    protected void OnPeerConnected(long id) => PeerConnected?.Invoke(id);
    protected void OnPeerDisconnected(long id) => PeerDisconnected?.Invoke(id);
}

public partial class ENetMultiplayerPeer : MultiplayerPeer
{
    private const byte Data = 0, Hello = 1;

    private sealed class Link
    {
        public Socket Socket;
        public readonly List<byte> In = new();
        public readonly List<byte> Out = new();
        public bool Closed;
    }

    private readonly Dictionary<int, Link> _links = new();
    private readonly Queue<(int From, byte[] Data)> _packets = new();
    private readonly List<int> _dropped = new();
    private TcpListener _listener;
    private Task _connecting;
    private Socket _dialling;
    private ConnectionStatus _status;
    private bool _server;
    private int _uniqueId, _target, _maxClients;

    /// <summary>
    /// maxChannels, inBandwidth and outBandwidth are ignored here, unlike ENet, which sizes its
    /// host's channels and limits its bandwidth by them.
    /// </summary>
    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        if (_status != ConnectionStatus.Disconnected) { GD.PushError("The multiplayer instance is already active."); return Error.AlreadyInUse; }
        if (port is < 0 or > 65535) { GD.PushError("The port number must be set between 0 and 65535 (inclusive)."); return Error.CantCreate; }
        try
        {
            _listener = new TcpListener(IPAddress.IPv6Any, port);
            _listener.Server.DualMode = true;
            _listener.Start();
        }
        catch (SocketException)
        {
            _listener = null;
            GD.PushError("Couldn't create an ENet host.");
            return Error.CantCreate;
        }
        _server = true;
        _maxClients = maxClients;
        _uniqueId = 1;
        _status = ConnectionStatus.Connected;
        return Error.Ok;
    }

    /// <summary>
    /// channelCount, the bandwidth limits and localPort are ignored in this stub; in the engine, a
    /// nonzero localPort binds the client to that local port, and the other values configure the
    /// ENet host.
    /// </summary>
    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
    {
        if (_status != ConnectionStatus.Disconnected) { GD.PushError("The multiplayer instance is already active."); return Error.AlreadyInUse; }
        if (port is < 0 or > 65535) { GD.PushError("The port number must be set between 0 and 65535 (inclusive)."); return Error.CantCreate; }
        _server = false;
        _dialling = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        _connecting = _dialling.ConnectAsync(address, port);
        _status = ConnectionStatus.Connecting;
        return Error.Ok;
    }

    public override ConnectionStatus GetConnectionStatus() => _status;
    public override int GetUniqueId() => _uniqueId;
    public override void SetTargetPeer(int id) => _target = id;
    public override int GetAvailablePacketCount() => _packets.Count;
    public override int GetPacketPeer() => _packets.Count > 0 ? _packets.Peek().From : 0;

    public override byte[] GetPacket()
    {
        if (_packets.Count == 0) { GD.PushError("No packets available."); return System.Array.Empty<byte>(); }
        return _packets.Dequeue().Data;
    }

    // A client sends to the server whatever the target; the server to one peer, all (0) or all but -id.
    public override Error PutPacket(byte[] buffer)
    {
        if (_status != ConnectionStatus.Connected) { GD.PushError("The multiplayer instance isn't currently active."); return Error.Unconfigured; }
        foreach (var (id, link) in _links.ToList())
            if (!_server || _target == 0 || _target == id || _target < 0 && -_target != id)
                Send(link, Data, buffer);
        return Error.Ok;
    }

    public override void Poll()
    {
        if (_server) Accept();
        else if (_connecting is { IsCompleted: true })
        {
            if (_connecting.IsCompletedSuccessfully)
            {
                _dialling.Blocking = false;
                _links[1] = new Link { Socket = _dialling };
            }
            else
            {
                _dialling.Dispose();
                _status = ConnectionStatus.Disconnected;
            }
            _connecting = null;
            _dialling = null;
        }
        foreach (int id in _dropped) OnPeerDisconnected(id);
        _dropped.Clear();
        foreach (var (id, link) in _links.ToList())
        {
            Flush(link);
            Receive(id, link);
            if (!link.Closed) continue;
            link.Socket.Dispose();
            _links.Remove(id);
            if (_server) OnPeerDisconnected(id);
            else if (_status != ConnectionStatus.Disconnected)
            {
                bool wasConnected = _status == ConnectionStatus.Connected;
                _status = ConnectionStatus.Disconnected;
                if (wasConnected) OnPeerDisconnected(1);
            }
        }
    }

    public override void DisconnectPeer(int peer, bool force = false)
    {
        if (!_links.Remove(peer, out var link)) { GD.PushError($"Peer {peer} not found."); return; }
        Shut(link, force);
        if (_server) _dropped.Add(peer);
        else _status = ConnectionStatus.Disconnected;
    }

    public override void Close()
    {
        foreach (var link in _links.Values) Shut(link, false);
        _links.Clear();
        _packets.Clear();
        _dropped.Clear();
        _listener?.Stop();
        _listener = null;
        _dialling?.Dispose();
        _dialling = null;
        _connecting = null;
        _status = ConnectionStatus.Disconnected;
        _uniqueId = 0;
    }

    private void Accept()
    {
        while (_listener != null && _listener.Pending())
        {
            var socket = _listener.AcceptSocket();
            if (_links.Count >= _maxClients) { socket.Dispose(); continue; }
            socket.NoDelay = true;
            socket.Blocking = false;
            int id;
            do id = Random.Shared.Next(2, int.MaxValue); while (_links.ContainsKey(id));
            var link = new Link { Socket = socket };
            _links[id] = link;
            Send(link, Hello, BitConverter.GetBytes(id));
            OnPeerConnected(id);
        }
    }

    // Frames are a type byte, a little-endian length and the bytes.
    private static void Send(Link link, byte type, byte[] data)
    {
        link.Out.Add(type);
        link.Out.AddRange(BitConverter.GetBytes(data.Length));
        link.Out.AddRange(data);
        Flush(link);
    }

    private static void Flush(Link link)
    {
        if (link.Closed || link.Out.Count == 0) return;
        try
        {
            int sent = link.Socket.Send(link.Out.ToArray(), SocketFlags.None, out var error);
            if (error is not (SocketError.Success or SocketError.WouldBlock)) { link.Closed = true; return; }
            link.Out.RemoveRange(0, sent);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { link.Closed = true; }
    }

    private void Receive(int id, Link link)
    {
        try
        {
            if (link.Socket.Poll(0, SelectMode.SelectRead) && link.Socket.Available == 0) link.Closed = true;
            while (link.Socket.Available > 0)
            {
                var chunk = new byte[link.Socket.Available];
                link.In.AddRange(chunk.AsSpan(0, link.Socket.Receive(chunk)).ToArray());
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { link.Closed = true; }
        while (link.In.Count >= 5)
        {
            int length = BitConverter.ToInt32(link.In.GetRange(1, 4).ToArray());
            if (link.In.Count < 5 + length) break;
            byte type = link.In[0];
            var data = link.In.GetRange(5, length).ToArray();
            link.In.RemoveRange(0, 5 + length);
            if (type == Data) _packets.Enqueue((id, data));
            else if (type == Hello && !_server && _status == ConnectionStatus.Connecting)
            {
                _uniqueId = BitConverter.ToInt32(data);
                _status = ConnectionStatus.Connected;
                OnPeerConnected(1);
            }
        }
    }

    // What is queued still goes out unless forced, then the connection closes.
    private static void Shut(Link link, bool force)
    {
        try
        {
            if (!force && link.Out.Count > 0 && !link.Closed)
            {
                link.Socket.Blocking = true;
                link.Socket.Send(link.Out.ToArray());
            }
            link.Socket.Shutdown(SocketShutdown.Both);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        link.Socket.Dispose();
    }
}
