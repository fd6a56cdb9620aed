// Stand-in for the Godot engine API (not the engine): BaseButton, Button, CheckBox, CheckButton and OptionButton, the
// members the Seldera client calls. A press is EmitSignal(BaseButton.SignalName.Pressed), as in Godot.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }

    private bool _pressed;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>Only a toggle button keeps a pressed state; changing it emits Toggled.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            Toggled?.Invoke(value);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (ToggleMode) _pressed = pressed;
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
}

public partial class CheckBox : Button
{
    public CheckBox() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }
}

public partial class CheckButton : Button
{
    public CheckButton() { ToggleMode = true; Alignment = HorizontalAlignment.Left; }
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler ItemSelected;

    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }

    private readonly List<(string Label, int Id)> _items = new();
    private int _selected = -1;

    public OptionButton() => Alignment = HorizontalAlignment.Left;

    /// <summary>Setting it, like Select, shows that item's text and emits nothing.</summary>
    public int Selected { get => _selected; set => Select(value); }

    /// <summary>The first item added becomes the selected one.</summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id == -1 ? _items.Count : id));
        if (_items.Count == 1) Select(0);
    }

    public void Select(int idx)
    {
        if (idx == -1) { _selected = -1; Text = ""; return; }
        if (idx < 0 || idx >= _items.Count) return;
        _selected = idx;
        Text = _items[idx].Label;
    }
}
