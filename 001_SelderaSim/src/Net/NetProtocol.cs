/*
 * One-byte message tags and protocol constants for multiplayer traffic between client and host.
 */
namespace Seldera.Sim.Net;

/// <summary>Message-type bytes (requests client->host, responses host->client).</summary>
public enum Msg : byte
{
    /// <summary>
    /// Request tags run 1 through 11; zero is assigned to no message.
    /// </summary>
    Hello = 1, TakeSeat = 2, LobbyConfig = 3, Start = 4, Command = 5,
    Pause = 6, Drop = 7, Ping = 8, SetAi = 9, Chat = 10, Marker = 11,
    /// <summary>
    /// Response tags begin at 20, apart from the request range.
    /// </summary>
    Welcome = 20, Reject = 21, Lobby = 22, MatchStart = 23,
    Tick = 24, Status = 25, Pong = 26, Notice = 27, ChatLine = 28, MarkerShown = 29
}

/// <summary>Multiplayer protocol constants.</summary>
public static class NetProtocol
{
    /// <summary>Protocol generation.</summary>
    public const int Version = 1;

    public const int DefaultPort = 7777;
}
