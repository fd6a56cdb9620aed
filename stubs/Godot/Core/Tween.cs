// Stand-in for the Godot engine API (not the engine): Tween and its tweeners. Tweeners run one after
// the other; values are eased with the engine's transition curves and written through the property
// path ("modulate:a") or the method given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Tween : RefCounted
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
    public enum EaseType { In, Out, InOut, OutIn }

    private readonly List<Tweener> _steps = new();
    private int _current;
    private bool _killed, _started;
    private TransitionType _trans = TransitionType.Linear;
    private EaseType _ease = EaseType.InOut;

    internal Node BoundNode { get; set; }

    public event Action Finished;

    private T Append<T>(T tweener) where T : Tweener
    {
        tweener.Trans = _trans;
        tweener.Ease = _ease;
        _steps.Add(tweener);
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property, finalVal, duration));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));

    public Tween SetTrans(TransitionType trans) { _trans = trans; return this; }
    public Tween SetEase(EaseType ease) { _ease = ease; return this; }

    public void Kill() => _killed = true;
    public bool IsRunning() => !_killed;
    public bool IsValid() => !_killed;

    // A tween made by a node follows the node's pause state and dies with it.
    internal bool CanProcess(bool treePaused)
    {
        if (BoundNode == null) return !treePaused;
        if (!IsInstanceValid(BoundNode)) { _killed = true; return false; }
        return BoundNode.IsInsideTree() && BoundNode.CanProcess();
    }

    // Advances by delta; false once the tween has finished or was killed.
    internal bool Step(double delta)
    {
        if (_killed) return false;
        if (!_started)
        {
            _started = true;
            if (_steps.Count == 0) { GD.PushError("Tween without commands, aborting."); _killed = true; return false; }
        }
        // Time a finished tweener leaves over goes on to the next one.
        double remaining = delta;
        while (_current < _steps.Count && !_killed)
        {
            if (_steps[_current].Step(ref remaining)) return true;
            _current++;
        }
        if (_killed) return false;
        _killed = true;
        Finished?.Invoke();
        return false;
    }

    // The engine's easing curves, written as "in" curves with the other eases made from them.
    internal static double Interpolate(TransitionType trans, EaseType ease, double t) => ease switch
    {
        EaseType.In => In(trans, t),
        EaseType.Out => Out(trans, t),
        EaseType.InOut => t < 0.5 ? In(trans, t * 2) / 2 : 1 - In(trans, 2 - t * 2) / 2,
        _ => t < 0.5 ? Out(trans, t * 2) / 2 : 0.5 + In(trans, t * 2 - 1) / 2,
    };

    private static double Out(TransitionType trans, double t) => trans == TransitionType.Spring
        ? (Math.Sin(t * Math.PI * (0.2 + 2.5 * t * t * t)) * Math.Pow(1 - t, 2.2) + t) * (1 + 1.2 * (1 - t))
        : 1 - In(trans, 1 - t);

    private static double In(TransitionType trans, double t) => trans switch
    {
        TransitionType.Linear => t,
        TransitionType.Sine => 1 - Math.Cos(t * Math.PI / 2),
        TransitionType.Quint => t * t * t * t * t,
        TransitionType.Quart => t * t * t * t,
        TransitionType.Quad => t * t,
        TransitionType.Expo => t == 0 ? 0 : Math.Pow(2, 10 * (t - 1)) - 0.001,
        TransitionType.Elastic => t is 0 or 1 ? t : -(Math.Pow(2, 10 * (t - 1)) * Math.Sin((t - 1 - 0.075) * 2 * Math.PI / 0.3)),
        TransitionType.Cubic => t * t * t,
        TransitionType.Circ => 1 - Math.Sqrt(1 - t * t),
        TransitionType.Bounce => 1 - BounceOut(1 - t),
        TransitionType.Back => t * t * (2.70158 * t - 1.70158),
        _ => 1 - Out(trans, 1 - t),
    };

    private static double BounceOut(double t) => t switch
    {
        < 1 / 2.75 => 7.5625 * t * t,
        < 2 / 2.75 => 7.5625 * (t -= 1.5 / 2.75) * t + 0.75,
        < 2.5 / 2.75 => 7.5625 * (t -= 2.25 / 2.75) * t + 0.9375,
        _ => 7.5625 * (t -= 2.625 / 2.75) * t + 0.984375,
    };

    // Numbers, vectors and colours blend component by component.
    internal static Variant Lerp(Variant a, Variant b, double w) => b.VariantType switch
    {
        Variant.Type.Vector2 => a.AsVector2() + (b.AsVector2() - a.AsVector2()) * (float)w,
        Variant.Type.Vector3 => a.AsVector3() + (b.AsVector3() - a.AsVector3()) * (float)w,
        Variant.Type.Color => new Color(L(a.AsColor().R, b.AsColor().R, w), L(a.AsColor().G, b.AsColor().G, w),
            L(a.AsColor().B, b.AsColor().B, w), L(a.AsColor().A, b.AsColor().A, w)),
        Variant.Type.Int when a.VariantType == Variant.Type.Int => (long)Math.Round(a.AsInt64() + (b.AsInt64() - a.AsInt64()) * w),
        _ => a.AsDouble() + (b.AsDouble() - a.AsDouble()) * w,
    };

    private static float L(float a, float b, double w) => (float)(a + (b - a) * w);
}

public abstract partial class Tweener : RefCounted
{
    private double _elapsed;
    internal Tween.TransitionType Trans;
    internal Tween.EaseType Ease;
    private bool _finished, _started;

    public event Action Finished;

    // Consumes delta; on finishing, delta is left holding the unused time.
    internal bool Step(ref double delta)
    {
        if (_finished) return false;
        if (!_started) { _started = true; Start(); }
        _elapsed += delta;
        bool running = Advance(_elapsed, out double over);
        if (running) { delta = 0; return true; }
        _finished = true;
        delta = over;
        Finished?.Invoke();
        return false;
    }

    protected virtual void Start() { }
    protected abstract bool Advance(double time, out double over);

    protected double Eased(double time, double duration) =>
        duration <= 0 ? 1 : Tween.Interpolate(Trans, Ease, Math.Clamp(time / duration, 0, 1));
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly NodePath _property;
    private readonly double _duration;
    private readonly Variant _final;
    private Variant _initial;

    internal PropertyTweener(GodotObject target, NodePath property, Variant finalVal, double duration)
    {
        _target = target;
        _property = property;
        _final = finalVal;
        _duration = duration;
    }

    public PropertyTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { Ease = ease; return this; }

    // The start value is read when the tweener starts, not when it is made.
    protected override void Start()
    {
        if (IsInstanceValid(_target)) _initial = _target.GetIndexed(_property);
    }

    protected override bool Advance(double time, out double over)
    {
        over = Math.Max(0, time - _duration);
        if (!IsInstanceValid(_target)) return false;
        // Lerp blends only numbers, Vector2, Vector3 and Color. Any other type, such as Vector2I
        // or Rect2, falls through to AsDouble, so mid-way values are written as a Float of 0.
        // Godot interpolates those types as well.
        _target.SetIndexed(_property, time < _duration ? Tween.Lerp(_initial, _final, Eased(time, _duration)) : _final);
        return time < _duration;
    }
}

public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _from, _to;
    private readonly double _duration;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration)
    {
        _method = method;
        _from = from;
        _to = to;
        _duration = duration;
    }

    public MethodTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }
    public MethodTweener SetEase(Tween.EaseType ease) { Ease = ease; return this; }

    protected override bool Advance(double time, out double over)
    {
        over = Math.Max(0, time - _duration);
        if (_method.Target != null && !IsInstanceValid(_method.Target)) return false;
        _method.Call(time < _duration ? Tween.Lerp(_from, _to, Eased(time, _duration)) : _to);
        return time < _duration;
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) => _callback = callback;

    protected override bool Advance(double time, out double over)
    {
        over = time;
        if (_callback.Target == null || IsInstanceValid(_callback.Target)) _callback.Call();
        return false;
    }
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;

    internal IntervalTweener(double time) => _time = time;

    protected override bool Advance(double time, out double over)
    {
        over = Math.Max(0, time - _time);
        return time < _time;
    }
}
