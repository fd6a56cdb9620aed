// Stand-in for the Godot engine API (not the engine): Node, the scene tree's element, with the
// engine's order of _EnterTree, _Ready, _ExitTree, processing, pausing and QueueFree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode { Disabled, Front, Back }

    private static long _serial;

    private StringName _name = "";
    private readonly List<Node> _children = new();
    private InternalMode _internal;
    private bool _readyFirst = true;
    private bool _readyNotified;
    private bool _queuedForDeletion;

    public Node Owner { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
    public int ProcessPriority { get; set; }
    /// <summary>
    /// All five flags start true here, so IsProcessing and IsPhysicsProcessing report true for any
    /// node; the engine turns processing on only for a script that overrides the matching callback,
    /// and reports false otherwise.
    /// </summary>
    internal bool ProcessEnabled { get; private set; } = true;
    internal bool PhysicsProcessEnabled { get; private set; } = true;
    internal bool InputEnabled { get; private set; } = true;
    internal bool UnhandledInputEnabled { get; private set; } = true;
    internal bool UnhandledKeyInputEnabled { get; private set; } = true;
    internal SceneTree Tree { get; private set; }

    public StringName Name
    {
        get => _name;
        set
        {
            // Names are not checked for the characters the engine forbids in node names, such as
            // '/', ':' and '.', so such a name is kept here as given.
            _name = value ?? "";
            if (GetParent() is { } parent) parent.ValidateChildName(this);
        }
    }

    // ---------------------------------------------------------------- virtuals

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    // ---------------------------------------------------------------- children

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null) { GD.PushError("Parameter \"node\" is null."); return; }
        if (node == this) { GD.PushError($"Can't add child '{node.Name}' to itself."); return; }
        if (node.GetParent() != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node.GetParent().Name}'.");
            return;
        }
        node._internal = @internal;
        node.Parent = this;
        _children.Insert(@internal switch
        {
            InternalMode.Front => _children.Count(c => c._internal == InternalMode.Front),
            InternalMode.Back => _children.Count,
            _ => _children.Count - _children.Count(c => c._internal == InternalMode.Back),
        }, node);
        // forceReadableName is ignored: an unnamed or clashing child always gets an @Type@n or
        // @Name@n name, unlike the engine, which gives a readable name built from the type or name
        // and a number when it is true.
        ValidateChildName(node);
        if (Tree != null)
        {
            node.PropagateEnterTree(Tree);
            if (_readyNotified) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node.Parent != this)
        {
            GD.PushError($"Cannot remove child node '{node?.Name}' as it is not a child of this node.");
            return;
        }
        if (node.Tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node.Parent = null;
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?.Parent != this) { GD.PushError("Child is not a child of this node."); return; }
        var normal = _children.Where(c => c._internal == InternalMode.Disabled).ToList();
        if (toIndex < 0) toIndex += normal.Count;
        normal.Remove(childNode);
        // An index out of range is clamped here without any error; the engine reports an invalid
        // child index and leaves the order as it was.
        normal.Insert(Math.Clamp(toIndex, 0, normal.Count), childNode);
        var front = _children.Where(c => c._internal == InternalMode.Front).ToList();
        var back = _children.Where(c => c._internal == InternalMode.Back).ToList();
        _children.Clear();
        _children.AddRange(front.Concat(normal).Concat(back));
    }

    private Node Parent { get; set; }
    public Node GetParent() => Parent;

    public Collections.Array<Node> GetChildren(bool includeInternal = false) =>
        new(includeInternal ? _children : _children.Where(c => c._internal == InternalMode.Disabled));

    public int GetChildCount(bool includeInternal = false) =>
        includeInternal ? _children.Count : _children.Count(c => c._internal == InternalMode.Disabled);

    internal IReadOnlyList<Node> AllChildren => _children;

    private void ValidateChildName(Node child)
    {
        string name = child._name;
        if (name.Length == 0) name = "@" + child.GetType().Name + "@" + ++_serial;
        while (_children.Any(c => c != child && c._name == name))
            name = "@" + (child._name.IsEmpty ? child.GetType().Name : child._name) + "@" + ++_serial;
        child._name = name;
    }

    // ---------------------------------------------------------------- paths

    public Node GetNodeOrNull(NodePath path)
    {
        string p = path.ToString();
        Node node = this;
        if (p.StartsWith('/'))
        {
            if (Tree == null) return null;
            node = Tree.Root;
            p = p.TrimStart('/');
            var first = p.Split('/')[0];
            if (first != node.Name) return null;
            p = p.Length > first.Length ? p[(first.Length + 1)..] : "";
        }
        // Scene-unique names written with % are not resolved by this stub: a part such as %Score
        // looks for a direct child literally named so, whereas the engine searches the owner's
        // unique nodes.
        foreach (var part in p.Split(':')[0].Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = part switch
            {
                "." => node,
                ".." => node.Parent,
                _ => node._children.FirstOrDefault(c => c._name == part),
            };
            if (node == null) return null;
        }
        return node;
    }

    public Node GetNode(NodePath path)
    {
        var node = GetNodeOrNull(path);
        if (node == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
        return node;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
    public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;

    /// <summary>
    /// Outside a tree this gives the names from the topmost ancestor down, without a leading slash;
    /// the engine instead reports an error and returns an empty path.
    /// </summary>
    public NodePath GetPath()
    {
        var names = new List<string>();
        for (var n = this; n != null; n = n.Parent) names.Add(n._name);
        names.Reverse();
        return (Tree != null ? "/" : "") + string.Join("/", names);
    }

    private static bool Match(string name, string pattern) =>
        Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");

    // Pre-order, as the engine: each child is tested, then searched, before the next child.
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var child in _children.Where(c => c._internal == InternalMode.Disabled))
        {
            if (owned && child.Owner == null) continue;
            if (Match(child._name, pattern)) return child;
            if (recursive && child.FindChild(pattern, true, owned) is { } found) return found;
        }
        return null;
    }

    public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var result = new Collections.Array<Node>();
        foreach (var child in _children.Where(c => c._internal == InternalMode.Disabled))
        {
            if (owned && child.Owner == null) continue;
            if (Match(child._name, pattern) && (type.Length == 0 || child.IsClass(type))) result.Add(child);
            if (recursive)
                foreach (var n in child.FindChildren(pattern, type, true, owned)) result.Add(n);
        }
        return result;
    }

    public bool IsClass(string @class)
    {
        for (var t = GetType(); t != null; t = t.BaseType)
            if (t.Name == @class && t.Namespace == "Godot") return true;
        return false;
    }

    public bool IsAncestorOf(Node node)
    {
        for (var n = node?.Parent; n != null; n = n.Parent)
            if (n == this) return true;
        return false;
    }

    // ---------------------------------------------------------------- tree

    public bool IsInsideTree() => Tree != null;
    public SceneTree GetTree()
    {
        if (Tree == null) GD.PushError("Parameter \"data.tree\" is null.");
        return Tree;
    }

    // A viewport is its own viewport, as in the engine.
    public Viewport GetViewport()
    {
        if (Tree == null) return null;
        for (var n = this; n != null; n = n.Parent)
            if (n is Viewport v) return v;
        return null;
    }

    public Window GetWindow()
    {
        for (var n = this; n != null; n = n.Parent)
            if (n is Window w) return w;
        return null;
    }

    public Tween CreateTween()
    {
        var tween = new Tween { BoundNode = this };
        // The node's own tree runs it; outside a tree, the current one (as the engine's singleton).
        (Tree ?? SceneTree.Current)?.AddTween(tween);
        return tween;
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        Tree = tree;
        _EnteredTree();
        SafeCall(_EnterTree);
        foreach (var child in _children.ToList())
            if (child.Parent == this && child.Tree == null) child.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToList())
            if (child.Parent == this && child.Tree != null) child.PropagateReady();
        if (!_readyFirst) return;
        _readyFirst = false;
        SafeCall(_Ready);
    }

    // Children leave first, in reverse order, then the node itself.
    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i].Tree != null) _children[i].PropagateExitTree();
        SafeCall(_ExitTree);
        _ExitedTree();
        Tree = null;
        _readyNotified = false;
    }

    // Hooks for the stand-in's own bookkeeping on entering and leaving the tree (redraw, focus).
    internal virtual void _EnteredTree() { }
    internal virtual void _ExitedTree() { }

    // An exception in a script callback is printed and the engine goes on, as Godot does.
    internal static void SafeCall(Action action)
    {
        try { action(); }
        catch (Exception e) { GD.PrintErr(e.ToString()); }
    }

    public void QueueFree()
    {
        if (_queuedForDeletion || Freed) return;
        _queuedForDeletion = true;
        SceneTree.QueueDelete(this);
    }

    public bool IsQueuedForDeletion() => _queuedForDeletion;

    internal override void _Predelete()
    {
        Parent?.RemoveChild(this);
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count) _children[i].Free();
    }

    public static Collections.Array<long> GetOrphanNodeIds() =>
        new(LiveNodes.Where(n => n.Parent == null && n.Tree == null)
            .Select(n => (long)n.GetInstanceId()));

    // ---------------------------------------------------------------- processing

    public void SetProcess(bool enable) => ProcessEnabled = enable;
    public bool IsProcessing() => ProcessEnabled;
    public void SetPhysicsProcess(bool enable) => PhysicsProcessEnabled = enable;
    public bool IsPhysicsProcessing() => PhysicsProcessEnabled;
    public void SetProcessInput(bool enable) => InputEnabled = enable;
    public void SetProcessUnhandledInput(bool enable) => UnhandledInputEnabled = enable;
    public void SetProcessUnhandledKeyInput(bool enable) => UnhandledKeyInputEnabled = enable;

    public double GetProcessDeltaTime() => Tree?.ProcessDelta ?? 0;
    public double GetPhysicsProcessDeltaTime() => Tree?.PhysicsDelta ?? 0;

    // The engine's can_process: an inherited mode follows the parent; the root is pausable.
    public bool CanProcess()
    {
        if (Tree == null) return false;
        var mode = ProcessMode;
        for (var n = Parent; mode == ProcessModeEnum.Inherit && n != null; n = n.Parent) mode = n.ProcessMode;
        if (mode == ProcessModeEnum.Inherit) mode = ProcessModeEnum.Pausable;
        return mode switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => Tree.Paused,
            _ => !Tree.Paused,
        };
    }

    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "add_child";
        public static readonly StringName RemoveChild = "remove_child";
        public static readonly StringName QueueFree = "queue_free";
    }

    public new class PropertyName : GodotObject.PropertyName
    {
        public static readonly StringName Name = "name";
        public static readonly StringName ProcessMode = "process_mode";
    }

    public new class SignalName : GodotObject.SignalName { }
}
