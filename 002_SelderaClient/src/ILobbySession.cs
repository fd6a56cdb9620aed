using System;
using Seldera.Sim.Net;

namespace Seldera.Client;

/// A lobby as seen from one peer: the shared lobby state plus the host's controls.
public interface ILobbySession
{
    LobbyState Lobby { get; }
    int MyPeer { get; }
    bool IsLeader { get; }
    event Action LobbyChanged;
    /// <summary>
    /// TakeSeat and SetAi act on a seat; Configure and StartMatch are the host's controls.
    /// </summary>
    void TakeSeat(int seat);
    void SetAi(int seat, string spec);
    void Configure(LobbyMode mode, string seed, float speed);
    void StartMatch();
    void Leave();
}
