// Stand-in for the Godot engine API (not the engine): CanvasItem's visibility and redraw, CanvasLayer,
// and the core of Control that the viewport's input routing needs (GUI input, focus).
// The Draw* methods and Control's other members live in the Ui stand-in files.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum { ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic, Max }

    private bool _visible = true;
    private bool _redrawPending;

    public bool Visible
    {
        get => _visible;
        // When visibility changes, Godot emits visibility_changed and sends a visibility
        // notification; this stub does neither.
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!value) GetViewport()?.ReleaseFocusWithin(this);
            if (value) RedrawShown(this);
        }
    }

    public Color Modulate { get; set; } = new(1, 1, 1, 1);
    public Color SelfModulate { get; set; } = new(1, 1, 1, 1);
    public int ZIndex { get; set; }
    public bool TopLevel { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    // Visible, and so is every CanvasItem above it up to its CanvasLayer or Window.
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        Node n = this;
        for (; n is CanvasItem item; n = n.GetParent())
            if (!item._visible) return false;
        if (n is CanvasLayer layer && !layer.Visible) return false;
        return GetWindow() is not { } window || window.Visible;
    }

    // What becomes visible draws again, down through its visible children.
    internal static void RedrawShown(CanvasItem item)
    {
        item.QueueRedraw();
        foreach (var child in item.AllChildren)
            if (child is CanvasItem { Visible: true } c) RedrawShown(c);
    }

    public virtual void _Draw() { }

    // As in the engine, the redraw is a deferred call; it draws only what is visible in the tree.
    public void QueueRedraw()
    {
        if (!IsInsideTree() || _redrawPending) return;
        _redrawPending = true;
        SceneTree.Defer(() =>
        {
            _redrawPending = false;
            if (IsInstanceValid(this) && IsVisibleInTree()) SafeCall(_Draw);
        });
    }

    internal override void _EnteredTree() => QueueRedraw();

    public new class MethodName : Node.MethodName
    {
        public static readonly StringName QueueRedraw = "queue_redraw";
    }

    public new class PropertyName : Node.PropertyName
    {
        public static readonly StringName Visible = "visible";
        public static readonly StringName Modulate = "modulate";
    }

    public new class SignalName : Node.SignalName { }
}

public partial class CanvasLayer : Node
{
    private bool _visible = true;

    public int Layer { get; set; } = 1;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value)
                foreach (var child in AllChildren)
                    if (child is CanvasItem { Visible: true } c) CanvasItem.RedrawShown(c);
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}

public partial class Control : CanvasItem
{
    public delegate void GuiInputEventHandler(InputEvent @event);

    public event GuiInputEventHandler GuiInput;
    public event Action FocusEntered;
    public event Action FocusExited;

    public virtual void _GuiInput(InputEvent @event) { }

    // The signal first, then the virtual, unless a handler accepted the event.
    internal void CallGuiInput(InputEvent @event)
    {
        GuiInput?.Invoke(@event);
        if (IsInsideTree() && !Viewport.InputHandled) _GuiInput(@event);
    }

    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    /// <summary>
    /// Godot refuses focus with a warning when FocusMode is None; this stub gives focus to any
    /// control inside the tree, whatever its FocusMode.
    /// </summary>
    public void GrabFocus()
    {
        if (GetViewport() is not { } viewport) { GD.PushError("Control must be inside the tree to grab focus."); return; }
        if (viewport.FocusOwner == this) return;
        viewport.FocusOwner?.LoseFocus();
        viewport.FocusOwner = this;
        FocusEntered?.Invoke();
    }

    public bool HasFocus() => GetViewport()?.FocusOwner == this;

    public void ReleaseFocus()
    {
        if (!HasFocus()) return;
        LoseFocus();
    }

    internal void LoseFocus()
    {
        if (GetViewport() is { } viewport && viewport.FocusOwner == this) viewport.FocusOwner = null;
        FocusExited?.Invoke();
    }

    internal override void _ExitedTree()
    {
        ReleaseFocus();
        GetViewport()?.ForgetMouseFocus(this);
    }

    public new class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
        public static readonly StringName ReleaseFocus = "release_focus";
    }

    public new class PropertyName : CanvasItem.PropertyName { }

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName FocusEntered = "focus_entered";
        public static readonly StringName FocusExited = "focus_exited";
    }
}
