// Stand-in for the Godot engine (not the engine): the program that does the engine's part for the
// client's src/, compiled here against the plain API stand-in in stubs/Godot. It reads Godot's own
// options and runs the start class frame by frame:
//   --path DIR        the project folder (default 002_SelderaClient)
//   --headless        no display: DisplayServer.GetName() gives "headless" and screens are not
//                     printed (otherwise each change of the shown screen is printed)
//   --fixed-fps N     every frame advances 1/N s, without waiting for real time
//   --quit-after N    stop after N frames
//   -s, --script NAME run the SceneTree class NAME instead of the project's run/main_loop_type
//   -- ARGS           the user arguments OS.GetCmdlineUserArgs() returns
// The exit code is the one Quit(code) gave.
using System.Diagnostics;
using System.Reflection;
using Godot;

namespace GodotHost;

public sealed class Host
{
    private readonly double _fixedDelta;
    private readonly long _quitAfter;
    private readonly bool _headless;
    private string _screen = "";
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _last;

    public SceneTree Tree { get; }
    public long Frames { get; private set; }
    public bool Finished { get; private set; }
    public int ExitCode => Tree.ExitCode;

    private Host(SceneTree tree, double fixedDelta, long quitAfter, bool headless)
    {
        Tree = tree;
        _headless = headless;
        _fixedDelta = fixedDelta;
        _quitAfter = quitAfter;
    }

    public static int Main(string[] args)
    {
        var host = Start(args);
        if (host == null) return 1;
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = !host.Tree.QuitRequested;
            host.Tree.Quit();
        };
        while (host.Step()) { }
        return host.ExitCode;
    }

    // Reads the command line, sets up the project and the start class; null if either is missing.
    public static Host Start(string[] args)
    {
        string path = null, script = null;
        bool headless = false;
        double fixedFps = 0;
        long quitAfter = 0;
        var engineArgs = new List<string>();
        var userArgs = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            string Value() => i + 1 < args.Length ? args[++i] : "";
            if (a is "--" or "++") { userArgs.AddRange(args[(i + 1)..]); break; }
            engineArgs.Add(a);
            if (a == "--path") path = Value();
            else if (a.StartsWith("--path=")) path = a[7..];
            else if (a == "--headless") headless = true;
            else if (a == "--fixed-fps") double.TryParse(Value(), out fixedFps);
            else if (a == "--quit-after") long.TryParse(Value(), out quitAfter);
            else if (a is "-s" or "--script") script = Value();
        }

        string project = FindProject(path ?? "002_SelderaClient", path != null);
        if (project == null)
        {
            Console.Error.WriteLine($"ERROR: Invalid project path specified: \"{path ?? "002_SelderaClient"}\", aborting.");
            return null;
        }
        ProjectSettings.ResourceDir = project;
        Directory.CreateDirectory(ProjectSettings.UserDir);
        OS.CmdlineArgs = engineArgs.ToArray();
        OS.CmdlineUserArgs = userArgs.ToArray();
        DisplayServer.Name = headless ? "headless"
            : OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "X11";

        var settings = new ConfigFile();
        settings.Load("res://project.godot");
        var size = new Vector2I((int)settings.GetValue("display", "window/size/viewport_width", 1152),
            (int)settings.GetValue("display", "window/size/viewport_height", 648));

        // -s names a class (or its script file); otherwise the project's main loop type, else Boot.
        string loopName = script != null ? Path.GetFileNameWithoutExtension(script)
            : (string)settings.GetValue("application", "run/main_loop_type", "Boot");
        var loopType = loopName == "SceneTree" ? typeof(SceneTree) : FindType(loopName, typeof(SceneTree));
        if (loopType == null && script != null)
        {
            Console.Error.WriteLine($"ERROR: Can't load the script \"{script}\" as it doesn't inherit from SceneTree or MainLoop.");
            return null;
        }
        var tree = loopType != null ? (SceneTree)Activator.CreateInstance(loopType) : new SceneTree();
        tree.Initialize(size);
        // No start class at all: Main goes under the root, as the Boot class would add it.
        if (loopType == null && FindType("Main", typeof(Node)) is { } main)
        {
            var node = (Node)Activator.CreateInstance(main);
            node.Name = "Main";
            tree.Root.CallDeferred(Node.MethodName.AddChild, node);
        }
        return new Host(tree, fixedFps > 0 ? 1 / fixedFps : 0, quitAfter, headless);
    }

    // Runs one frame; false once the program should end (Quit, --quit-after), after finishing it.
    public bool Step()
    {
        if (Finished) return false;
        double delta = _fixedDelta;
        if (delta == 0)
        {
            var wait = _last + TimeSpan.FromSeconds(1 / 60.0) - _clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            var now = _clock.Elapsed;
            delta = Frames == 0 ? 1 / 60.0 : (now - _last).TotalSeconds;
            _last = now;
        }
        bool quit = Tree.Iteration(delta);
        Frames++;
        if (!_headless) ShowScreen();
        if (quit || _quitAfter > 0 && Frames >= _quitAfter)
        {
            Tree.Finish();
            Finished = true;
        }
        return !Finished;
    }

    // There is no renderer: with a display, what is on screen is printed whenever it changes, as the
    // names of the shown top-level controls and windows.
    private void ShowScreen()
    {
        var shown = SceneTree.TreeOrder(Tree.Root).Where(n => n switch
        {
            Control c => (c.GetParent() is CanvasLayer || c.GetParent() == Tree.Root) && c.IsVisibleInTree(),
            Window w => w != Tree.Root && w.Visible,
            _ => false,
        });
        string screen = string.Join(", ", shown.Select(n => n is Window { Title.Length: > 0 } w ? w.Title : n.Name.ToString()));
        if (screen == _screen) return;
        _screen = screen;
        Console.WriteLine("Screen: " + (screen.Length > 0 ? screen : "(empty)"));
    }

    private static string FindProject(string path, bool given)
    {
        if (Path.IsPathRooted(path)) return File.Exists(Path.Combine(path, "project.godot")) ? Path.GetFullPath(path) : null;
        string repo = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "RepoRoot")?.Value;
        var starts = given ? new[] { Directory.GetCurrentDirectory() } : new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory, repo };
        foreach (var start in starts.Where(s => s != null))
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, path);
                if (File.Exists(Path.Combine(candidate, "project.godot"))) return Path.GetFullPath(candidate);
                if (given) break;
            }
        return null;
    }

    private static Type FindType(string name, Type baseType) =>
        typeof(Host).Assembly.GetTypes().FirstOrDefault(t => (t.Name == name || t.FullName == name) && baseType.IsAssignableFrom(t) && !t.IsAbstract);
}
