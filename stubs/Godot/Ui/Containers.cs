// Stand-in for the Godot engine API (not the engine): the containers, separators, ColorRect and TextureRect the Seldera
// client builds. Each container places its visible children as Godot's does, plainly: by their minimum sizes, size flags
// and stretch ratios, and the separation and margin constants (Godot's defaults unless overridden).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;

    // The children it places: the visible controls that are not top-level.
    internal List<Control> Placed() => GetChildren().OfType<Control>().Where(c => c.Visible && !c.TopLevel).ToList();

    internal Vector2 LargestChildMinimum() => Placed().Aggregate(Vector2.Zero, (m, c) => Larger(m, c.GetCombinedMinimumSize()));

    // Run by the layout pass once the container itself is placed.
    internal virtual void SortChildren() { }

    // As Godot's fit_child_in_rect: a child that does not fill its cell takes its minimum size there, at the start,
    // centre or end.
    internal static void Fit(Control child, Rect2 cell)
    {
        var min = child.GetCombinedMinimumSize();
        var (x, width) = Fit(cell.Position.X, cell.Size.X, min.X, child.SizeFlagsHorizontal);
        var (y, height) = Fit(cell.Position.Y, cell.Size.Y, min.Y, child.SizeFlagsVertical);
        child.SetRect(new Vector2(x, y), new Vector2(width, height));
    }

    private static (float, float) Fit(float at, float size, float min, SizeFlags flags) =>
        flags.HasFlag(SizeFlags.Fill) ? (at, size)
        : (at + (flags.HasFlag(SizeFlags.ShrinkEnd) ? size - min : flags.HasFlag(SizeFlags.ShrinkCenter) ? MathF.Floor((size - min) / 2) : 0), min);
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode { Begin = 0, Center = 1 }

    public AlignmentMode Alignment { get; set; }

    private bool Vertical => this is VBoxContainer;
    private int Separation => ThemeConstant("separation", 4);
    private float Along(Vector2 v) => Vertical ? v.Y : v.X;

    internal override Vector2 OwnMinimumSize()
    {
        var mins = Placed().Select(c => c.GetCombinedMinimumSize()).ToList();
        float along = mins.Sum(Along) + Separation * Math.Max(0, mins.Count - 1);
        float across = mins.Count == 0 ? 0 : mins.Max(m => Vertical ? m.X : m.Y);
        return Vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    // As Godot's: the room left over goes to the expanding children by stretch ratio; one whose share would be
    // below its minimum keeps its minimum and the others share again. With none expanding, Alignment places them.
    internal override void SortChildren()
    {
        var children = Placed();
        var min = children.Select(c => Along(c.GetCombinedMinimumSize())).ToArray();
        var size = (float[])min.Clone();
        var expand = children.Select(c => (Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal).HasFlag(SizeFlags.Expand)).ToArray();
        float free = Math.Max(0, Along(Size) - min.Sum() - Separation * Math.Max(0, children.Count - 1));
        float room = free + min.Where((_, i) => expand[i]).Sum();
        float ratios = children.Where((_, i) => expand[i]).Sum(c => c.SizeFlagsStretchRatio);
        bool stretched = ratios > 0;
        for (bool again = stretched; again;)
        {
            again = false;
            for (int i = 0; i < children.Count && !again; i++)
            {
                if (!expand[i]) continue;
                float share = room * children[i].SizeFlagsStretchRatio / ratios;
                if (share >= min[i]) size[i] = share;
                else (expand[i], size[i], ratios, room, again) = (false, min[i], ratios - children[i].SizeFlagsStretchRatio, room - min[i], true);
            }
        }
        float at = !stretched && Alignment == AlignmentMode.Center ? free / 2 : 0;
        for (int i = 0; i < children.Count; i++)
        {
            Fit(children[i], Vertical ? new Rect2(0, at, Size.X, size[i]) : new Rect2(at, 0, size[i], Size.Y));
            at += size[i] + Separation;
        }
    }
}

public partial class HBoxContainer : BoxContainer
{
}

public partial class VBoxContainer : BoxContainer
{
}

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;

    private int HSeparation => ThemeConstant("h_separation", 4);
    private int VSeparation => ThemeConstant("v_separation", 4);

    // Each column as wide as its widest child, each row as tall as its tallest.
    private (float[] Columns, float[] Rows) Cells(List<Control> children)
    {
        int columns = Math.Max(1, Columns);
        var (widths, heights) = (new float[Math.Min(columns, children.Count)], new float[(children.Count + columns - 1) / columns]);
        for (int i = 0; i < children.Count; i++)
        {
            var min = children[i].GetCombinedMinimumSize();
            widths[i % columns] = Math.Max(widths[i % columns], min.X);
            heights[i / columns] = Math.Max(heights[i / columns], min.Y);
        }
        return (widths, heights);
    }

    internal override Vector2 OwnMinimumSize()
    {
        var (widths, heights) = Cells(Placed());
        return new Vector2(widths.Sum() + HSeparation * Math.Max(0, widths.Length - 1), heights.Sum() + VSeparation * Math.Max(0, heights.Length - 1));
    }

    // Columns (and rows) holding an expanding child share evenly what the others leave, never below their minimum.
    internal override void SortChildren()
    {
        var children = Placed();
        int columns = Math.Max(1, Columns);
        var (widths, heights) = Cells(children);
        Expand(widths, i => children.Where((c, k) => k % columns == i).Any(c => c.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand)), Size.X, HSeparation);
        Expand(heights, i => children.Where((c, k) => k / columns == i).Any(c => c.SizeFlagsVertical.HasFlag(SizeFlags.Expand)), Size.Y, VSeparation);
        for (int i = 0; i < children.Count; i++)
        {
            int column = i % columns, row = i / columns;
            float x = widths.Take(column).Sum() + HSeparation * column, y = heights.Take(row).Sum() + VSeparation * row;
            Fit(children[i], new Rect2(x, y, widths[column], heights[row]));
        }
    }

    private static void Expand(float[] sizes, Func<int, bool> expands, float total, int separation)
    {
        var wide = Enumerable.Range(0, sizes.Length).Where(expands).ToList();
        if (wide.Count == 0) return;
        float share = (total - separation * (sizes.Length - 1) - sizes.Where((_, i) => !wide.Contains(i)).Sum()) / wide.Count;
        foreach (int i in wide) sizes[i] = Math.Max(sizes[i], share);
    }
}

public partial class FlowContainer : Container
{
    // Left to right at their minimum sizes, a new line wherever the width runs out.
    private List<(Control Child, Rect2 Cell)> Flow()
    {
        int hSeparation = ThemeConstant("h_separation", 4), vSeparation = ThemeConstant("v_separation", 4);
        var cells = new List<(Control, Rect2)>();
        float x = 0, y = 0, line = 0;
        foreach (var child in Placed())
        {
            var min = child.GetCombinedMinimumSize();
            if (x > 0 && x + min.X > Size.X) (x, y, line) = (0, y + line + vSeparation, 0);
            cells.Add((child, new Rect2(new Vector2(x, y), min)));
            (x, line) = (x + min.X + hSeparation, Math.Max(line, min.Y));
        }
        return cells;
    }

    internal override Vector2 OwnMinimumSize() =>
        new(LargestChildMinimum().X, Flow().Select(c => c.Cell.End.Y).DefaultIfEmpty(0).Max());

    internal override void SortChildren()
    {
        foreach (var (child, cell) in Flow()) Fit(child, cell);
    }
}

public partial class HFlowContainer : FlowContainer
{
}

public partial class CenterContainer : Container
{
    internal override Vector2 OwnMinimumSize() => LargestChildMinimum();

    internal override void SortChildren()
    {
        foreach (var child in Placed())
        {
            var min = child.GetCombinedMinimumSize();
            child.SetRect(new Vector2(MathF.Floor((Size.X - min.X) / 2), MathF.Floor((Size.Y - min.Y) / 2)), min);
        }
    }
}

public partial class MarginContainer : Container
{
    private (float Left, float Top, float Right, float Bottom) Margins() =>
        (ThemeConstant("margin_left", 0), ThemeConstant("margin_top", 0), ThemeConstant("margin_right", 0), ThemeConstant("margin_bottom", 0));

    internal override Vector2 OwnMinimumSize() => Inset(LargestChildMinimum(), Margins());

    internal override void SortChildren() => FitInside(Margins());
}

public partial class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;

    // The content margins of its "panel" style box override.
    private (float Left, float Top, float Right, float Bottom) Margins() =>
        ThemeStyleboxOverrides.TryGetValue("panel", out var box)
            ? (Math.Max(0, box.ContentMarginLeft), Math.Max(0, box.ContentMarginTop), Math.Max(0, box.ContentMarginRight), Math.Max(0, box.ContentMarginBottom))
            : (0, 0, 0, 0);

    internal override Vector2 OwnMinimumSize() => Inset(LargestChildMinimum(), Margins());

    internal override void SortChildren() => FitInside(Margins());
}

public partial class Container
{
    internal static Vector2 Inset(Vector2 size, (float Left, float Top, float Right, float Bottom) m) =>
        size + new Vector2(m.Left + m.Right, m.Top + m.Bottom);

    // Every child in the rect less the margins.
    internal void FitInside((float Left, float Top, float Right, float Bottom) m)
    {
        foreach (var child in Placed()) Fit(child, new Rect2(m.Left, m.Top, Size.X - m.Left - m.Right, Size.Y - m.Top - m.Bottom));
    }
}

public partial class TabContainer : Container
{
    private readonly HBoxContainer _titles = new();
    private int _current;

    public TabContainer() => AddChild(_titles, false, InternalMode.Front);

    private List<Control> Tabs() => GetChildren().OfType<Control>().ToList();

    // The row of tab titles over the current tab.
    internal override Vector2 OwnMinimumSize()
    {
        var bar = _titles.GetCombinedMinimumSize();
        var tab = Tabs().ElementAtOrDefault(_current)?.GetCombinedMinimumSize() ?? Vector2.Zero;
        return new Vector2(Math.Max(bar.X, tab.X), bar.Y + tab.Y);
    }

    // A title for each tab (its name); a click on one makes that tab the current one, the only one shown.
    internal override void SortChildren()
    {
        var tabs = Tabs();
        if (!_titles.GetChildren().OfType<Button>().Select(b => b.Text).SequenceEqual(tabs.Select(t => t.Name.ToString())))
        {
            foreach (var old in _titles.GetChildren()) { _titles.RemoveChild(old); old.QueueFree(); }
            for (int i = 0; i < tabs.Count; i++)
            {
                int tab = i;
                var title = new Button { Text = tabs[i].Name, FocusMode = FocusModeEnum.None };
                title.Pressed += () => Show(tab);
                _titles.AddChild(title);
            }
        }
        Show(Math.Min(_current, Math.Max(0, tabs.Count - 1)));
        float bar = _titles.GetCombinedMinimumSize().Y;
        _titles.SetRect(Vector2.Zero, new Vector2(Size.X, bar));
        if (tabs.ElementAtOrDefault(_current) is { } current) Fit(current, new Rect2(0, bar, Size.X, Size.Y - bar));
    }

    private void Show(int tab)
    {
        _current = tab;
        var tabs = Tabs();
        for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == tab;
    }
}

public partial class SubViewportContainer : Container
{
    public SubViewportContainer() => MouseFilter = MouseFilterEnum.Stop;

    public bool Stretch { get; set; }

    // Stretched, its SubViewport takes its size.
    internal override void SortChildren()
    {
        if (!Stretch) return;
        foreach (var viewport in GetChildren().OfType<SubViewport>()) viewport.Size = new Vector2I((int)Size.X, (int)Size.Y);
    }
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode { Disabled = 0, Auto = 1 }

    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName ScrollVertical = "scroll_vertical";
    }

    public ScrollContainer() => ClipContents = true;

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public int ScrollVertical { get; set; }

    // Only as wide as its content when it does not scroll sideways; it scrolls up and down.
    internal override Vector2 OwnMinimumSize() =>
        HorizontalScrollMode == ScrollMode.Disabled ? new Vector2(LargestChildMinimum().X, 0) : Vector2.Zero;

    // Each child at its minimum size (an expanding one at least the visible size), moved up by the scroll, which
    // stays within the content.
    internal override void SortChildren()
    {
        foreach (var child in Placed())
        {
            var min = child.GetCombinedMinimumSize();
            var size = new Vector2(child.SizeFlagsHorizontal.HasFlag(SizeFlags.Expand) ? Math.Max(min.X, Size.X) : min.X,
                child.SizeFlagsVertical.HasFlag(SizeFlags.Expand) ? Math.Max(min.Y, Size.Y) : min.Y);
            ScrollVertical = Math.Clamp(ScrollVertical, 0, Math.Max(0, (int)(size.Y - Size.Y)));
            Fit(child, new Rect2(new Vector2(0, -ScrollVertical), size));
        }
    }
}

public partial class Separator : Control
{
}

public partial class HSeparator : Separator
{
}

public partial class VSeparator : Separator
{
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize = 0, IgnoreSize = 1, FitWidthProportional = 3 }

    public enum StretchModeEnum { Scale = 0, KeepAspectCentered = 5 }

    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}
