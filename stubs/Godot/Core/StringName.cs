// Stand-in for the Godot engine API (not the engine): StringName, NodePath, Callable and signal awaiting.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;

    public StringName() => _value = "";
    public StringName(string name) => _value = name ?? "";

    public bool IsEmpty => _value.Length == 0;

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._value;

    public static bool operator ==(StringName left, StringName right) => left?._value == right?._value;
    public static bool operator !=(StringName left, StringName right) => !(left == right);

    public bool Equals(StringName other) => other is not null && other._value == _value;
    public override bool Equals(object obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value;
}

public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;

    public NodePath() => _path = "";
    public NodePath(string path) => _path = path ?? "";


    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path;

    public bool Equals(NodePath other) => other is not null && other._path == _path;
    public override bool Equals(object obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}

public readonly struct Callable
{
    public Delegate Delegate { get; }
    public GodotObject Target => Delegate?.Target as GodotObject;

    private Callable(Delegate d) => Delegate = d;

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);

    public Variant Call(params Variant[] args)
    {
        var ps = Delegate.Method.GetParameters();
        return Variant.From(Delegate.DynamicInvoke(ps.Select((p, i) => i < args.Length ? args[i].As(p.ParameterType) : p.DefaultValue).ToArray()));
    }
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

// Waits once for a C# event of the source, found by the signal's name (timeout -> Timeout).
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    private Action _continuation;
    private Variant[] _result;

    public bool IsCompleted { get; private set; }

    public SignalAwaiter(GodotObject source, StringName signal, GodotObject target = null)
    {
        // target is never used in this stub; Godot binds the awaiter's signal connection to the
        // target object.
        var info = source.GetType().GetEvent(GodotObject.MemberName(signal), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (info == null) { GD.PushError($"Signal '{signal}' not found on {source.GetType().Name}."); return; }
        var invoke = info.EventHandlerType.GetMethod("Invoke");
        var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var fire = Expression.Call(Expression.Constant(this), typeof(SignalAwaiter).GetMethod(nameof(Fire), BindingFlags.Instance | BindingFlags.NonPublic),
            Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
        var handler = Expression.Lambda(info.EventHandlerType, fire, ps).Compile();
        _detach = () => info.RemoveEventHandler(source, handler);
        info.AddEventHandler(source, handler);
    }

    private Action _detach;

    private void Fire(object[] args)
    {
        _detach?.Invoke();
        _detach = null;
        _result = args.Select(Variant.From).ToArray();
        IsCompleted = true;
        var c = _continuation;
        _continuation = null;
        c?.Invoke();
    }

    public void OnCompleted(Action continuation)
    {
        if (IsCompleted) continuation();
        else _continuation = continuation;
    }

    public Variant[] GetResult() => _result;
    public IAwaiter<Variant[]> GetAwaiter() => this;
}
