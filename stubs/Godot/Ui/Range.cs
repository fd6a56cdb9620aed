// Stand-in for the Godot engine API (not the engine): Range, Slider, HSlider, SpinBox and ProgressBar, the members the
// Seldera client calls. Values snap to Step and clamp to [MinValue, MaxValue] as Godot's Range does.
using System;

namespace Godot;

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler ValueChanged;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }

    private double _min, _max = 100, _step = 0.01, _value;

    public double MinValue { get => _min; set { _min = value; _max = Math.Max(_max, _min); Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; _min = Math.Min(_min, _max); Value = _value; } }
    public double Step { get => _step; set { _step = value; Value = _value; } }
    public bool AllowGreater { get; set; }
    public bool AllowLesser { get; set; }

    public double Value
    {
        get => _value;
        set { if (SetValueNoSignalChanged(value)) ValueChanged?.Invoke(_value); }
    }

    public void SetValueNoSignal(double value) => SetValueNoSignalChanged(value);

    private bool SetValueNoSignalChanged(double value)
    {
        if (_step > 0) value = Math.Round((value - _min) / _step, MidpointRounding.AwayFromZero) * _step + _min;
        if (!AllowGreater && value > _max) value = _max;
        if (!AllowLesser && value < _min) value = _min;
        if (value == _value) return false;
        _value = value;
        return true;
    }
}

public partial class Slider : Range
{
    public Slider() { Step = 1; FocusMode = FocusModeEnum.All; }
}

public partial class HSlider : Slider
{
}

public partial class SpinBox : Range
{
    public SpinBox() => Step = 1;

    public bool SelectAllOnFocus { get; set; }
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}
