// Stand-in for the Godot engine API (not the engine): BaseButton, Button, CheckBox, CheckButton and OptionButton, the
// members the Seldera client calls. A left click on an enabled button presses it (toggling a toggle button first), as
// does EmitSignal(BaseButton.SignalName.Pressed); a click on an OptionButton opens its item list.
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
    private bool _pressing;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    /// <summary>As Godot's default action mode: pressed when the left button, pressed on it, is released over it.</summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (Disabled || @event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;
        bool click = !mb.Pressed && _pressing && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position);
        _pressing = mb.Pressed;
        if (!click) return;
        ButtonPressed = !ButtonPressed;
        OnPressed();
    }

    internal virtual void OnPressed() => Pressed?.Invoke();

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

    // Its text within its style box.
    internal override Vector2 OwnMinimumSize() => (Text.Length > 0 ? TextSize(Text) : Vector2.Zero) + new Vector2(12, 8);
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
    private PopupPanel _list;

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

    // Pressed, it opens its item list below itself; a click on an item closes the list and, if the item is another,
    // selects it and emits ItemSelected.
    internal override void OnPressed()
    {
        base.OnPressed();
        if (_list == null) AddChild(_list = new PopupPanel(), false, InternalMode.Back);
        foreach (var old in _list.GetChildren()) { _list.RemoveChild(old); old.QueueFree(); }
        var box = new VBoxContainer();
        box.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _list.AddChild(box);
        for (int i = 0; i < _items.Count; i++)
        {
            int idx = i;
            var item = new Button { Text = _items[i].Label, Alignment = HorizontalAlignment.Left, FocusMode = FocusModeEnum.None };
            item.Pressed += () =>
            {
                _list.Hide();
                if (idx == _selected) return;
                Select(idx);
                ItemSelected?.Invoke(idx);
            };
            box.AddChild(item);
        }
        var rect = GetGlobalRect();
        _list.Position = new Vector2I((int)rect.Position.X, (int)rect.End.Y);
        _list.Size = _list.Fitted(new Vector2I((int)rect.Size.X, 0));
        _list.Show();
    }
}
