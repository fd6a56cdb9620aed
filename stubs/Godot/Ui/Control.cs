// Stand-in for the Godot engine API (not the engine): the Control members the Seldera client calls beyond the input and
// focus core (Godot/Core), and a plain layout: once a frame each visible control is placed in its parent's rect (or its
// viewport's) by its anchors, offsets and grow directions, or by its container; text minimum sizes are estimated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum HorizontalAlignment
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public partial class Control
{
    public enum LayoutPreset { BottomLeft = 2, CenterTop = 5, Center = 8, FullRect = 15 }

    public enum LayoutPresetMode { Minsize = 0, KeepSize = 3 }

    [System.Flags]
    public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }

    public enum GrowDirection { Begin = 0, End = 1, Both = 2 }

    public enum CursorShape { Arrow = 0, PointingHand = 2 }

    public enum FocusModeEnum { None = 0, Click = 1, All = 2 }

    internal readonly Dictionary<string, Color> ThemeColorOverrides = new();
    internal readonly Dictionary<string, int> ThemeConstantOverrides = new();
    internal readonly Dictionary<string, int> ThemeFontSizeOverrides = new();
    internal readonly Dictionary<string, StyleBox> ThemeStyleboxOverrides = new();

    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    private Vector2 _position, _size;

    /// <summary>Where the layout put it in its parent; setting it moves the offsets there, as in Godot.</summary>
    public Vector2 Position { get => _position; set => SetRect(value, _size); }

    /// <summary>As in Godot, never smaller than the combined minimum size; setting it moves the offsets.</summary>
    public Vector2 Size { get => _size; set => SetRect(_position, value); }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public float SizeFlagsStretchRatio { get; set; } = 1f;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public string TooltipText { get; set; } = "";
    public bool ClipContents { get; set; }
    public Theme Theme { get; set; }

    public void AddThemeColorOverride(StringName name, Color color) => ThemeColorOverrides[name.ToString()] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => ThemeConstantOverrides[name.ToString()] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => ThemeFontSizeOverrides[name.ToString()] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => ThemeStyleboxOverrides[name.ToString()] = stylebox;
    public void RemoveThemeColorOverride(StringName name) => ThemeColorOverrides.Remove(name.ToString());

    public Font GetThemeDefaultFont() => ThemeDB.FallbackFont;

    /// <summary>Its own minimum size: zero, but for text, buttons and containers.</summary>
    public Vector2 GetMinimumSize() => OwnMinimumSize();

    internal virtual Vector2 OwnMinimumSize() => Vector2.Zero;

    public Vector2 GetCombinedMinimumSize() => Larger(GetMinimumSize(), CustomMinimumSize);

    internal static Vector2 Larger(Vector2 a, Vector2 b) => new(Mathf.Max(a.X, b.X), Mathf.Max(a.Y, b.Y));

    internal int ThemeConstant(string name, int fallback) => ThemeConstantOverrides.TryGetValue(name, out int value) ? value : fallback;

    // A plain estimate of text at the font size (16 unless overridden): a character is 0.55 of it wide, a line 1.4 high.
    internal Vector2 TextSize(string text)
    {
        int fontSize = ThemeFontSizeOverrides.TryGetValue("font_size", out int size) ? size : 16;
        var lines = text.Split('\n');
        return new Vector2(MathF.Ceiling(lines.Max(l => l.Length) * fontSize * 0.55f), lines.Length * MathF.Ceiling(fontSize * 1.4f));
    }

    public void ResetSize() => Size = Vector2.Zero;

    /// <summary>The position added up through the parent controls, with the size.</summary>
    public Rect2 GetGlobalRect()
    {
        var pos = Position;
        for (var p = GetParent(); p is Control c; p = c.GetParent()) pos += c.Position;
        return new Rect2(pos, Size);
    }

    /// <summary>The anchors only; the offsets stay as they are.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = preset switch
        {
            LayoutPreset.BottomLeft => (0f, 1f, 0f, 1f),
            LayoutPreset.CenterTop => (0.5f, 0f, 0.5f, 0f),
            LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
            _ => (0f, 0f, 1f, 1f),
        };
    }

    /// <summary>As in Godot: the offsets put the minimum size (or the size kept) at the anchors, <paramref name="margin"/> in from the edges.</summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        var size = resizeMode == LayoutPresetMode.KeepSize ? Size : GetCombinedMinimumSize();
        (OffsetLeft, OffsetTop, OffsetRight, OffsetBottom) = preset switch
        {
            LayoutPreset.BottomLeft => (margin, -size.Y - margin, size.X + margin, -margin),
            LayoutPreset.CenterTop => (-size.X / 2, margin, size.X / 2, size.Y + margin),
            LayoutPreset.Center => (-size.X / 2, -size.Y / 2, size.X / 2, size.Y / 2),
            _ => (margin, margin, -margin, -margin),
        };
        Place();
    }

    // ---------------------------------------------------------------- layout

    // The rect the anchors refer to: the parent control's, else the viewport's.
    private Vector2 AnchorArea() =>
        !TopLevel && GetParent() is Control parent ? parent.Size
        : GetViewport() is { } viewport ? new Vector2(viewport.ViewSize.X, viewport.ViewSize.Y) : Vector2.Zero;

    // As Godot's set_position and set_size: the offsets become those that give this rect.
    internal void SetRect(Vector2 position, Vector2 size)
    {
        size = Larger(size, GetCombinedMinimumSize());
        var area = AnchorArea();
        (OffsetLeft, OffsetTop) = (position.X - AnchorLeft * area.X, position.Y - AnchorTop * area.Y);
        (OffsetRight, OffsetBottom) = (position.X + size.X - AnchorRight * area.X, position.Y + size.Y - AnchorBottom * area.Y);
        Place();
    }

    // The rect the anchors and offsets give, grown to the minimum size in the grow directions.
    internal void Place()
    {
        var area = AnchorArea();
        var min = GetCombinedMinimumSize();
        var (x, width) = Grow(OffsetLeft + AnchorLeft * area.X, OffsetRight + AnchorRight * area.X, min.X, GrowHorizontal);
        var (y, height) = Grow(OffsetTop + AnchorTop * area.Y, OffsetBottom + AnchorBottom * area.Y, min.Y, GrowVertical);
        _position = new Vector2(x, y);
        _size = new Vector2(width, height);
    }

    private static (float, float) Grow(float begin, float end, float min, GrowDirection grow)
    {
        if (end - begin >= min) return (begin, end - begin);
        return (grow switch { GrowDirection.Begin => end - min, GrowDirection.Both => (begin + end - min) / 2, _ => begin }, min);
    }

    // Once a frame, before input, top down through what is shown: each control placed by its anchors (or by the
    // container it is in), then its own children. Windows lay out their controls in their own rect.
    internal static void LayoutTree(Node node)
    {
        var children = node.AllChildren;
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            if (child is CanvasItem { Visible: false } or CanvasLayer { Visible: false } or Window { Visible: false }) continue;
            if (child is Control control && (node is not Container || control.TopLevel)) control.Place();
            if (child is Container container) container.SortChildren();
            if (child is Window window) window.WrapControls();
            LayoutTree(child);
        }
    }

    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }

    /// <summary>Kept only: there is no drag to show it.</summary>
    public void SetDragPreview(Control control) => DragPreview = control;

    internal Control DragPreview { get; private set; }
}
