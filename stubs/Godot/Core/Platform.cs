// Stand-in for the Godot engine API (not the engine): GD, OS, Time, DisplayServer, ProjectSettings, IP
// and the Error codes. res:// is the project folder; user:// is the folder named by SELDERA_USER, by
// default a "user" folder in the system's temp directory.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Godot;

public enum Error : long
{
    Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound,
    FileBadDrive, FileBadPath, FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead,
    FileUnrecognized, FileCorrupt, FileMissingDependencies, FileEof, CantOpen, CantCreate, QueryFailed,
    AlreadyInUse, Locked, Timeout, CantConnect, CantResolve, ConnectionError, CantAcquireResource, CantFork,
    InvalidData, InvalidParameter, AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite,
    CompilationFailed, MethodNotFound, LinkFailed, ScriptFailed, CyclicLink, InvalidDeclaration,
    DuplicateSymbol, ParseError, Busy, Skip, Help, Bug, PrinterOnFire,
}

public static partial class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what.Select(o => o?.ToString() ?? "null")));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    public static Resource Load(string path) => ResourceLoader.Load(path);
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static partial class OS
{
    internal static string[] CmdlineArgs = System.Array.Empty<string>();
    internal static string[] CmdlineUserArgs = System.Array.Empty<string>();

    public static string[] GetCmdlineArgs() => (string[])CmdlineArgs.Clone();
    public static string[] GetCmdlineUserArgs() => (string[])CmdlineUserArgs.Clone();
}

public static partial class Time
{
    /// <summary>
    /// The stopwatch starts when Time is first used, so GetTicksMsec counts from that moment rather
    /// than from engine start as in Godot.
    /// </summary>
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)_clock.ElapsedMilliseconds;

    public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) =>
        (utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
}

public static partial class DisplayServer
{
    // "headless" when the program was started with --headless, as the engine reports.
    internal static string Name = "headless";

    public static string GetName() => Name;
}

public static partial class ProjectSettings
{
    internal static string ResourceDir = Directory.GetCurrentDirectory();
    internal static string UserDir = System.Environment.GetEnvironmentVariable("SELDERA_USER") is { Length: > 0 } dir
        ? dir : Path.Combine(Path.GetTempPath(), "user");

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Join(ResourceDir, path[6..]);
        if (path.StartsWith("user://")) return Join(UserDir, path[7..]);
        return path;
    }

    private static string Join(string root, string rest) =>
        (rest.Length == 0 ? root : Path.Combine(root, rest)).Replace('\\', '/');
}

public static partial class IP
{
    public static string[] GetLocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            .Select(a => a.Address.ToString())
            .ToArray();
}
