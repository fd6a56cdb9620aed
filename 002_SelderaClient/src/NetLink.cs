using System;
using Godot;

namespace Seldera.Client;

// enet transport, lockstep protocol: the host is the single source of truth.
//
// Every packet goes reliably, one target peer at a time. A peer's id is
// stable for its whole lifetime. Godot's peer id IS the enet peer id.
public sealed class NetLink
{
    private readonly ENetMultiplayerPeer _peer = new();
    private MultiplayerPeer.ConnectionStatus _lastStatus =
        MultiplayerPeer.ConnectionStatus.Disconnected;

    // Fired from Poll() and from the peer's own connection events.
    public event Action<int> PeerConnected;
    public event Action<int> PeerDisconnected;
    public event Action<int, byte[]> Received;
    public event Action ConnectionLost;     // client only — host vanished

    public bool IsServer { get; private set; }

    // Still dialling or connected. Resets to false after a failed connect,
    // which is how the client learns its join attempt is over.
    public bool IsOpen =>
        _peer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected;

    public NetLink()
    {
        _peer.PeerConnected += id => PeerConnected?.Invoke((int)id);
        _peer.PeerDisconnected += id => PeerDisconnected?.Invoke((int)id);
    }

    public Error Host(int port, int maxClients)
    {
        IsServer = true;
        var err = _peer.CreateServer(port, maxClients);
        // Recorded now so that a successful create is not mistaken for "never opened" on the first
        // Poll.
        _lastStatus = _peer.GetConnectionStatus();
        return err;
    }

    public Error Join(string address, int port)
    {
        IsServer = false;
        var err = _peer.CreateClient(address, port);
        _lastStatus = _peer.GetConnectionStatus();
        return err;
    }

    // Pumps events AND drains packets. Call once per frame — never between
    // ticks, or lockstep observes a tick's orders arriving by instalment.
    public void Poll()
    {
        // Both checks are needed. After a failed connect the last status is still Connecting, so
        // one more pass runs and the client gets ConnectionLost. That is how a failed join is
        // reported.
        if (_peer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Disconnected &&
            _lastStatus == MultiplayerPeer.ConnectionStatus.Disconnected)
            return;                            // never opened: skip the native call

        _peer.Poll();

        // Read the sender before GetPacket, because GetPacketPeer describes the packet that has
        // not yet been taken.
        while (_peer.GetAvailablePacketCount() > 0)
        {
            var from = _peer.GetPacketPeer();
            Received?.Invoke(from, _peer.GetPacket());
        }

        var status = _peer.GetConnectionStatus();
        // A client whose connection drops has lost its host and, with it,
        // the only source of truth it can still trust.
        if (!IsServer &&
            status == MultiplayerPeer.ConnectionStatus.Disconnected &&
            _lastStatus != status)
        {
            ConnectionLost?.Invoke();
        }

        // Updated after the check, so ConnectionLost fires once on the drop and not again on every
        // later poll.
        _lastStatus = status;
    }

    public void Send(int peer, byte[] data)
    {
        // Transfer mode and target are shared state on the peer, so both are set on every send.
        _peer.TransferMode = MultiplayerPeer.TransferModeEnum.Reliable;
        _peer.SetTargetPeer(peer);
        _peer.PutPacket(data);
    }

    /// <summary>
    /// Godot always gives the server peer id 1.
    /// </summary>
    public void SendToHost(byte[] data) => Send(1, data);

    // Host-only: soft-drop a misbehaving peer.
    public void Kick(int peer) => _peer.DisconnectPeer(peer);

    public void Close()
    {
        if (_peer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected)
            _peer.Close();
        // Reset so that Poll goes back to skipping, and a deliberate close is never reported as a
        // lost connection.
        _lastStatus = MultiplayerPeer.ConnectionStatus.Disconnected;
    }
}
