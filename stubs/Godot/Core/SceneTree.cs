// Stand-in for the Godot engine API (not the engine): MainLoop, SceneTree and SceneTreeTimer, with one
// frame run in the engine's order: control layout, input, physics steps, MainLoop._Process, deferred calls, node
// _Process in tree order, deferred calls, timers, tweens, queued frees, then awaited continuations.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public partial class MainLoop : GodotObject
{
    public virtual void _Initialize() { }
    public virtual bool _PhysicsProcess(double delta) => false;
    public virtual bool _Process(double delta) => false;
    public virtual void _Finalize() { }
}

public partial class SceneTree : MainLoop
{
    internal static SceneTree Current { get; private set; }

    private static readonly Queue<Action> _deferred = new();
    private static readonly List<Node> _deleteQueue = new();
    private static readonly MainThreadContext _context = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private double _physicsAccumulator;

    public Window Root { get; }
    public bool Paused { get; set; }

    public event Action ProcessFrame;

    internal double ProcessDelta { get; private set; }
    internal double PhysicsDelta { get; private set; }
    internal bool QuitRequested { get; private set; }
    internal int ExitCode { get; private set; }
    /// <summary>
    /// Fixed at 60 in this stub; in Godot the physics tick rate comes from the project settings and
    /// can be changed at run time through Engine.PhysicsTicksPerSecond.
    /// </summary>
    internal const int PhysicsTicksPerSecond = 60;

    public SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root", IsRoot = true };
    }

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // ignoreTimeScale is dropped in this stub; in Godot it makes the timer count real time
        // whatever Engine.TimeScale is set to.
        var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways, ProcessInPhysics = processInPhysics };
        _timers.Add(timer);
        return timer;
    }

    public Tween CreateTween()
    {
        var tween = new Tween();
        AddTween(tween);
        return tween;
    }

    internal void AddTween(Tween tween) => _tweens.Add(tween);

    // ---------------------------------------------------------------- engine side

    internal static void Defer(Action action) => _deferred.Enqueue(action);

    internal static void QueueDelete(Node node) => _deleteQueue.Add(node);

    // Pre-order: a parent before its children, children in their order.
    internal static List<Node> TreeOrder(Node top)
    {
        var list = new List<Node>();
        void Walk(Node n)
        {
            list.Add(n);
            foreach (var child in n.AllChildren) Walk(child);
        }
        Walk(top);
        return list;
    }

    // The root enters the tree, then the script's _Initialize runs, as in the engine.
    internal void Initialize(Vector2I windowSize)
    {
        SynchronizationContext.SetSynchronizationContext(_context);
        Root.Size = windowSize;
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
        Node.SafeCall(_Initialize);
    }

    // Runs one frame; true once Quit was called.
    internal bool Iteration(double delta)
    {
        Control.LayoutTree(Root);
        Input.FlushBufferedEvents(Root);

        PhysicsDelta = 1.0 / PhysicsTicksPerSecond;
        _physicsAccumulator += delta;
        for (int steps = 0; _physicsAccumulator >= PhysicsDelta * 0.999 && steps < 8; steps++)
        {
            _physicsAccumulator -= PhysicsDelta;
            if (Call(() => _PhysicsProcess(PhysicsDelta))) QuitRequested = true;
            FlushDeferred();
            foreach (var node in Processable(n => n.PhysicsProcessEnabled))
                try { node._PhysicsProcess(PhysicsDelta); } catch (Exception e) { GD.PrintErr(e.ToString()); }
            FlushDeferred();
            ProcessTimers(PhysicsDelta, true);
        }
        if (_physicsAccumulator > PhysicsDelta) _physicsAccumulator = 0;

        ProcessDelta = delta;
        if (Call(() => _Process(delta))) QuitRequested = true;
        try { ProcessFrame?.Invoke(); } catch (Exception e) { GD.PrintErr(e.ToString()); }
        FlushDeferred();
        foreach (var node in Processable(n => n.ProcessEnabled))
            try { node._Process(delta); } catch (Exception e) { GD.PrintErr(e.ToString()); }
        FlushDeferred();
        ProcessTimers(delta, false);
        ProcessTweens(delta);
        FlushDeferred();
        FlushDeleteQueue();
        _context.Run();
        FlushDeferred();
        return QuitRequested;
    }

    // What is still queued at exit is dropped, so a later tree in the same process starts clean.
    internal void Finish()
    {
        FlushDeleteQueue();
        Node.SafeCall(_Finalize);
        if (Root.IsInsideTree()) Root.PropagateExitTree();
        Root.Free();
        FlushDeleteQueue();
        _deferred.Clear();
        Input.Reset();
    }

    private static bool Call(Func<bool> step)
    {
        try { return step(); }
        catch (Exception e) { GD.PrintErr(e.ToString()); return false; }
    }

    private List<Node> Processable(Func<Node, bool> enabled)
    {
        var nodes = TreeOrder(Root);
        if (nodes.Any(n => n.ProcessPriority != 0)) nodes = nodes.OrderBy(n => n.ProcessPriority).ToList();
        return nodes.Where(n => IsInstanceValid(n) && enabled(n) && n.CanProcess()).ToList();
    }

    // Calls queued while flushing run in the same flush, as the engine's message queue does.
    internal static void FlushDeferred()
    {
        for (int guard = 0; _deferred.Count > 0 && guard < 1_000_000; guard++)
        {
            var action = _deferred.Dequeue();
            try { action(); }
            catch (Exception e) { GD.PrintErr(e.ToString()); }
        }
    }

    private static void FlushDeleteQueue()
    {
        while (_deleteQueue.Count > 0)
        {
            var batch = _deleteQueue.ToList();
            _deleteQueue.Clear();
            foreach (var node in batch) node.Free();
        }
    }

    private void ProcessTimers(double delta, bool physics)
    {
        foreach (var timer in _timers.ToList())
        {
            if (timer.ProcessInPhysics != physics || Paused && !timer.ProcessAlways) continue;
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.Fire();
        }
    }

    private void ProcessTweens(double delta)
    {
        foreach (var tween in _tweens.ToList())
        {
            if (!tween.IsValid()) { _tweens.Remove(tween); continue; }
            if (!tween.CanProcess(Paused)) continue;
            bool running;
            try { running = tween.Step(delta); }
            catch (Exception e) { GD.PrintErr(e.ToString()); running = false; }
            if (!running) _tweens.Remove(tween);
        }
    }

    // Continuations of awaits made on the main thread come back to it once per frame, as with
    // the engine's synchronization context.
    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> _posted = new();

        public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);

        public void Run()
        {
            for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var item); n--)
            {
                try { item.Item1(item.Item2); }
                catch (Exception e) { GD.PrintErr(e.ToString()); }
            }
        }
    }

    public new class MethodName : MainLoop.MethodName
    {
        public static readonly StringName Quit = "quit";
    }

    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public event Action Timeout;

    public double TimeLeft { get; set; }
    internal bool ProcessAlways { get; init; }
    internal bool ProcessInPhysics { get; init; }

    internal void Fire()
    {
        try { Timeout?.Invoke(); }
        catch (Exception e) { GD.PrintErr(e.ToString()); }
    }

    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }
}
