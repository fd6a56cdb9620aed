// Stand-in for the Godot engine API (not the engine): Viewport, Window and SubViewport, with the
// engine's input order: _Input, then GUI (_GuiInput on the control under the mouse or in focus,
// bubbling to parents), then _UnhandledInput, then _UnhandledKeyInput.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    public enum Msaa { Disabled, Msaa2X, Msaa4X, Msaa8X, Max }

    // One event is in flight at a time, so "handled" is shared by every viewport it passes.
    internal static bool InputHandled;

    private Control _mouseFocus;
    private Control _dragSource;
    private Vector2 _dragFrom;
    private bool _dragging;
    private Variant _dragData;
    private Control _dragPreview;

    public bool GuiDisableInput { get; set; }
    /// <summary>
    /// These three are only stored: nothing in this stub reads them, so unlike in Godot they change
    /// neither input dispatch nor rendering.
    /// </summary>
    public bool HandleInputLocally { get; set; } = true;
    public bool OwnWorld3D { get; set; }
    public Msaa Msaa3D { get; set; }

    internal Control FocusOwner { get; set; }

    // The size the viewport shows; windows and sub-viewports give theirs.
    internal virtual Vector2I ViewSize => new(1152, 648);

    /// <summary>
    /// The base viewport always reports a fixed 1152 by 648 here, whatever the window is really
    /// showing, whereas Godot's visible rect follows the viewport's actual size.
    /// </summary>
    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(ViewSize.X, ViewSize.Y));
    /// <summary>
    /// Every viewport returns the same global Input.MousePosition in this stub, while Godot gives
    /// the mouse position in this viewport's own coordinates.
    /// </summary>
    public Vector2 GetMousePosition() => Input.MousePosition;
    public Control GuiGetFocusOwner() => FocusOwner;
    public void SetInputAsHandled() => InputHandled = true;

    public ViewportTexture GetTexture() => new(this);

    internal void ReleaseFocusWithin(Node hidden)
    {
        if (FocusOwner != null && (FocusOwner == hidden || hidden.IsAncestorOf(FocusOwner))) FocusOwner.ReleaseFocus();
        if (_mouseFocus != null && (_mouseFocus == hidden || hidden.IsAncestorOf(_mouseFocus))) _mouseFocus = null;
    }

    internal void ForgetMouseFocus(Control control)
    {
        if (_mouseFocus == control) _mouseFocus = null;
        if (_dragSource == control) _dragSource = null;
    }

    /// <summary>
    /// This stub ignores inLocalCoords and has no _ShortcutInput pass, and it calls _UnhandledInput
    /// before _UnhandledKeyInput. Godot 4 runs _ShortcutInput, then _UnhandledKeyInput, then
    /// _UnhandledInput.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        InputHandled = false;
        var nodes = SceneTree.TreeOrder(this);
        nodes.Reverse();
        Dispatch(nodes, n => n.InputEnabled, n => n._Input(@event));
        if (!InputHandled && !GuiDisableInput) GuiInputEvent(@event);
        if (InputHandled) return;
        Dispatch(nodes, n => n.UnhandledInputEnabled, n => n._UnhandledInput(@event));
        if (@event is InputEventKey) Dispatch(nodes, n => n.UnhandledKeyInputEnabled, n => n._UnhandledKeyInput(@event));
    }

    private static void Dispatch(List<Node> nodes, Func<Node, bool> enabled, Action<Node> call)
    {
        foreach (var node in nodes)
        {
            if (InputHandled) return;
            if (!IsInstanceValid(node) || !node.IsInsideTree() || !enabled(node) || !node.CanProcess()) continue;
            try { call(node); }
            catch (Exception e) { GD.PrintErr(e.ToString()); }
        }
    }

    // ---------------------------------------------------------------- GUI

    private void GuiInputEvent(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb:
            {
                Control target;
                if (mb.Pressed)
                {
                    target = FindControlAt(mb.Position, out bool blocked);
                    if (blocked && target == null) { SetInputAsHandled(); return; }
                    if (mb.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle)
                        _mouseFocus = target;
                    if (mb.ButtonIndex == MouseButton.Left) { _dragSource = target; _dragFrom = mb.Position; }
                }
                else
                {
                    if (_dragging) { Drop(mb.Position); SetInputAsHandled(); return; }
                    target = _mouseFocus ?? FindControlAt(mb.Position, out _);
                    if (mb.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle) _mouseFocus = null;
                    if (mb.ButtonIndex == MouseButton.Left) _dragSource = null;
                }
                if (target != null) CallGuiInput(target, mb, true);
                break;
            }
            case InputEventMouseMotion mm:
            {
                if (_dragSource != null && !_dragging && Input.IsMouseButtonPressed(MouseButton.Left)
                    && mm.Position.DistanceTo(_dragFrom) >= 10 && IsInstanceValid(_dragSource))
                {
                    var data = _dragSource._GetDragData(_dragFrom - _dragSource.GetGlobalRect().Position);
                    if (data.VariantType != Variant.Type.Nil)
                    {
                        _dragPreview = _dragSource.DragPreview;
                        _dragging = true;
                        _dragData = data;
                        _mouseFocus = null;
                    }
                    _dragSource = null;
                }
                var target = _mouseFocus ?? FindControlAt(mm.Position, out _);
                if (target != null) CallGuiInput(target, mm, true);
                break;
            }
            default:
            {
                var window = TopWindow();
                var focus = window?.FocusOwner ?? FocusOwner;
                if (focus != null && focus.IsVisibleInTree()) CallGuiInput(focus, @event, false);
                break;
            }
        }
    }

    private void Drop(Vector2 at)
    {
        _dragging = false;
        var data = _dragData;
        _dragData = default;
        _dragPreview?.QueueFree();
        _dragPreview = null;
        for (var c = FindControlAt(at, out _); c != null; c = c.GetParent() as Control)
        {
            var local = at - c.GetGlobalRect().Position;
            if (!c._CanDropData(local, data)) continue;
            try { c._DropData(local, data); }
            catch (Exception e) { GD.PrintErr(e.ToString()); }
            return;
        }
    }

    // Mouse events carry positions local to each control they reach (windows have their own
    // origin); keys are passed as they are.
    private static void CallGuiInput(Control control, InputEvent @event, bool mouse)
    {
        for (var c = control; c != null; c = c.TopLevel ? null : c.GetParent() as Control)
        {
            if (!IsInstanceValid(c) || !c.CanProcess()) return;
            if (mouse && c.MouseFilter == Control.MouseFilterEnum.Ignore) continue;
            var local = @event;
            if (mouse && @event is InputEventMouse m)
            {
                var copy = (InputEventMouse)m.Duplicate();
                var window = c.GetViewport() as Window is { IsRoot: false } w ? new Vector2(w.Position.X, w.Position.Y) : Vector2.Zero;
                copy.Position = m.Position - window - c.GetGlobalRect().Position;
                local = copy;
            }
            try { c.CallGuiInput(local); }
            catch (Exception e) { GD.PrintErr(e.ToString()); }
            if (InputHandled) return;
            if (mouse && c.MouseFilter == Control.MouseFilterEnum.Stop) { InputHandled = true; return; }
        }
    }

    // Visible embedded windows lie above the viewport's own controls, the last shown on top.
    private Window TopWindow() =>
        SceneTree.TreeOrder(this).OfType<Window>().Where(w => w != this && w.Visible && w.GetParent()?.GetViewport() == this)
            .OrderBy(w => w.ShownAt).LastOrDefault();

    internal Control FindControlAt(Vector2 point, out bool blocked)
    {
        blocked = false;
        if (TopWindow() is { } window)
        {
            var local = point - new Vector2(window.Position.X, window.Position.Y);
            if (new Rect2(Vector2.Zero, new Vector2(window.Size.X, window.Size.Y)).HasPoint(local))
                return FindControlAt(window, local);
            blocked = true;
            if (window is Popup) window.Hide();
            return null;
        }
        return FindControlAt(this, point);
    }

    private static Control FindControlAt(Node node, Vector2 point)
    {
        var children = node.AllChildren;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            var child = children[i];
            if (child is Viewport || child is CanvasItem { Visible: false } || child is CanvasLayer { Visible: false }) continue;
            if (child is Control { ClipContents: true } clip && !clip.GetGlobalRect().HasPoint(point)) continue;
            if (FindControlAt(child, point) is { } hit) return hit;
            if (child is Control c && c.MouseFilter != Control.MouseFilterEnum.Ignore && c.GetGlobalRect().HasPoint(point)) return c;
        }
        return null;
    }

    /// <summary>
    /// Only set_input_as_handled is listed, and the property and signal name classes are empty.
    /// Godot's generated name classes list every method, property and signal of Viewport.
    /// </summary>
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName SetInputAsHandled = "set_input_as_handled";
    }

    public new class PropertyName : Node.PropertyName { }
    public new class SignalName : Node.SignalName { }
}

public partial class Window : Viewport
{
    private static long _shownSerial;
    private bool _visible = true;

    internal bool IsRoot { get; init; }
    internal long ShownAt { get; private set; }

    public string Title { get; set; } = "";
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; } = new(100, 100);
    public Vector2I MinSize { get; set; }

    public event Action AboutToPopup;

    internal override Vector2I ViewSize => Size;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (value) ShownAt = ++_shownSerial;
            else { FocusOwner?.ReleaseFocus(); GetParent()?.GetViewport()?.ReleaseFocusWithin(this); }
            if (value)
                foreach (var child in AllChildren)
                    if (child is CanvasItem { Visible: true } c) CanvasItem.RedrawShown(c);
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    // Centred in the viewport it is embedded in, at least minsize and MinSize large, and as large as its controls need.
    public void PopupCentered(Vector2I? minsize = null)
    {
        var min = minsize ?? default;
        Size = Fitted(new Vector2I(Math.Max(min.X, MinSize.X), Math.Max(min.Y, MinSize.Y)));
        var parent = GetParent()?.GetViewport()?.ViewSize ?? Size;
        AboutToPopup?.Invoke();
        Position = new Vector2I((parent.X - Size.X) / 2, (parent.Y - Size.Y) / 2);
        Visible = true;
    }

    // The size grown to the largest minimum size among its controls.
    internal Vector2I Fitted(Vector2I size)
    {
        var min = AllChildren.OfType<Control>().Where(c => c.Visible).Aggregate(Vector2.Zero, (m, c) => Control.Larger(m, c.GetCombinedMinimumSize()));
        return new Vector2I(Math.Max(size.X, (int)MathF.Ceiling(min.X)), Math.Max(size.Y, (int)MathF.Ceiling(min.Y)));
    }

    // Popups and dialogs grow to fit their controls, as Godot's wrap_controls makes them.
    internal void WrapControls()
    {
        if (this is Popup or AcceptDialog) Size = Fitted(Size);
    }
}

public partial class SubViewport : Viewport
{
    public Vector2I Size { get; set; } = new(512, 512);

    internal override Vector2I ViewSize => Size;
}
