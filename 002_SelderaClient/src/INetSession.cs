using Seldera.Sim.Net;

namespace Seldera.Client;

/// A running networked match as seen from one peer.
public interface INetSession
{
    bool IsLeader { get; }
    NetStatus Status { get; }
    int PingMs { get; }
    void RequestPause(bool pause);
    void DropWaiting();
    void SendChat(string text, bool teamOnly);
    /// <summary>
    /// The marker position is given in integer map coordinates.
    /// </summary>
    void SendMarker(int x, int y);
    void Leave();
}
