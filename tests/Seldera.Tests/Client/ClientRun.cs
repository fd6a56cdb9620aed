using Godot;
using GodotHost;
using Seldera.Client;

namespace Seldera.Tests.Client;

/// <summary>Client tests share the engine stand-in's process-wide state, so they run one at a time.</summary>
[CollectionDefinition("Client", DisableParallelization = true)]
public class ClientCollection;

/// <summary>
/// The client started as a user starts it, through the stand-in host with a fixed frame step,
/// and what it prints.
/// </summary>
public sealed class ClientRun : IDisposable
{
    public static readonly string UserDir = Path.Combine(Path.GetTempPath(), "seldera-tests-" + System.Environment.ProcessId);
    static readonly TextWriter Console0 = Console.Out;

    readonly StringWriter _out = new();
    public Host Host { get; }
    public SceneTree Tree => Host.Tree;
    public string Printed => _out.ToString();
    public GameSession Session => Tree.Root.GetNodeOrNull<GameSession>("Main/Session");

    static ClientRun()
    {
        Directory.CreateDirectory(UserDir);
        System.Environment.SetEnvironmentVariable("SELDERA_USER", UserDir);
    }

    ClientRun(string[] engineArgs, string[] userArgs)
    {
        Console.SetOut(_out);
        Host = Host.Start([.. engineArgs, "--path", TestData.Client, "--headless", "--fixed-fps", "60", "--", .. userArgs])
            ?? throw new InvalidOperationException("The host did not start.");
    }

    /// <summary>Main with the user's flags.</summary>
    public static ClientRun Start(params string[] userArgs) => new([], userArgs);

    /// <summary>A SceneTree class such as a smoke check, as `-s NAME` runs it.</summary>
    public static ClientRun Script(string name, params string[] userArgs) => new(["-s", name], userArgs);

    /// <summary>Runs up to <paramref name="count"/> frames; false if the program ended first.</summary>
    public bool Frames(int count)
    {
        Console.SetOut(_out);  // several runs in one test each keep what their own frames print
        for (int i = 0; i < count; i++)
            if (!Host.Step()) return false;
        return true;
    }

    /// <summary>
    /// Runs frames until <paramref name="done"/> holds; fails after <paramref name="max"/>. A wait on the
    /// network or a real-time delay gives <paramref name="sleepMs"/>: real time passes between its frames.
    /// </summary>
    public void Until(Func<bool> done, int max = 3600, int sleepMs = 0)
    {
        Console.SetOut(_out);
        for (int i = 0; i < max && !done(); i++)
        {
            if (!Host.Step()) break;
            Thread.Sleep(sleepMs);
        }
        Assert.True(done(), "Not reached within " + max + " frames. Printed:\n" + Printed);
    }

    /// <summary>The first node under the root with this name (wildcards as FindChild takes them).</summary>
    public T Find<T>(string name) where T : Node => (T)Tree.Root.FindChild(name, true, false);

    public void Dispose()
    {
        if (!Host.Finished) { Tree.Quit(); Host.Step(); }
        Console.SetOut(Console0);
    }
}
