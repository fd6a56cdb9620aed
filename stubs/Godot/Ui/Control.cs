// Stand-in for the Godot engine API (not the engine): the Control members the Seldera client calls beyond the input and
// focus core (Godot/Core): anchors, offsets, sizes, size flags and theme overrides are stored as given; there is no layout.
using System.Collections.Generic;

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
    public Vector2 Position { get; set; }
    private Vector2 _size;

    /// <summary>As in Godot, never smaller than the combined minimum size.</summary>
    public Vector2 Size
    {
        get { var min = GetCombinedMinimumSize(); return new Vector2(Mathf.Max(_size.X, min.X), Mathf.Max(_size.Y, min.Y)); }
        set => _size = value;
    }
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

    /// <summary>No layout: a control's own minimum size is zero, so only its custom minimum counts.</summary>
    public Vector2 GetMinimumSize() => Vector2.Zero;

    public Vector2 GetCombinedMinimumSize()
    {
        var min = GetMinimumSize();
        return new Vector2(Mathf.Max(min.X, CustomMinimumSize.X), Mathf.Max(min.Y, CustomMinimumSize.Y));
    }

    public void ResetSize() => _size = Vector2.Zero;

    /// <summary>The stored position added up through the parent controls, with the stored size.</summary>
    public Rect2 GetGlobalRect()
    {
        var pos = Position;
        for (var p = GetParent(); p is Control c; p = c.GetParent()) pos += c.Position;
        return new Rect2(pos, Size);
    }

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

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        if (preset == LayoutPreset.FullRect) (OffsetLeft, OffsetTop, OffsetRight, OffsetBottom) = (margin, margin, -margin, -margin);
    }

    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }

    /// <summary>Kept only: there is no drag to show it.</summary>
    public void SetDragPreview(Control control) => DragPreview = control;

    internal Control DragPreview { get; private set; }
}
