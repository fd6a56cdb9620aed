// Stand-in for the Godot engine API (not the engine): Input and the input events. Parsed events are
// buffered and delivered at the start of the next frame, which is also when Input's state changes.
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// Only some of the engine's Key values are defined here, each with the engine's number; Godot's
/// Key enum has many more keys.
/// </summary>
public enum Key : long
{
    None = 0,
    Space = 32, Equal = 61, Minus = 45, Bracketleft = 91, Bracketright = 93,
    A = 65, D = 68, J = 74, L = 76, M = 77, P = 80, R = 82, S = 83, W = 87,
    Escape = 4194305, Tab = 4194306, Enter = 4194309, KpEnter = 4194310, Home = 4194317,
    Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
    Shift = 4194325, F5 = 4194336, F6 = 4194337, KpSubtract = 4194435, KpAdd = 4194437,
}

/// <summary>
/// Godot's MouseButton also has WheelLeft, WheelRight, Xbutton1 and Xbutton2, which this stub
/// leaves out.
/// </summary>
public enum MouseButton : long
{
    None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5,
}

public static partial class Input
{
    private static readonly Queue<InputEvent> _buffered = new();
    private static readonly HashSet<Key> _keys = new();
    private static readonly HashSet<MouseButton> _buttons = new();

    internal static Vector2 MousePosition { get; private set; }

    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event == null) { GD.PushError("Parameter \"event\" is null."); return; }
        _buffered.Enqueue(@event);
    }

    public static bool IsKeyPressed(Key keycode) => _keys.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) => _buttons.Contains(button);

    internal static void Reset()
    {
        _buffered.Clear();
        _keys.Clear();
        _buttons.Clear();
    }

    internal static void FlushBufferedEvents(Viewport root)
    {
        while (_buffered.Count > 0)
        {
            var e = _buffered.Dequeue();
            Apply(e);
            root.PushInput(e);
        }
    }

    private static void Apply(InputEvent e)
    {
        switch (e)
        {
            case InputEventKey k:
                if (k.Pressed) _keys.Add(k.Keycode); else _keys.Remove(k.Keycode);
                break;
            case InputEventMouseButton mb:
                if (mb.Pressed) _buttons.Add(mb.ButtonIndex); else _buttons.Remove(mb.ButtonIndex);
                MousePosition = mb.GlobalPosition;
                break;
            case InputEventMouseMotion mm:
                MousePosition = mm.GlobalPosition;
                break;
        }
    }
}

public partial class InputEvent : Resource { }

public partial class InputEventFromWindow : InputEvent { }

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool ShiftPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}
