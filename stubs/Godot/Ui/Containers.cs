// Stand-in for the Godot engine API (not the engine): the containers, separators, ColorRect and TextureRect the Seldera
// client builds. There is no layout: children keep whatever Position and Size they are given.
namespace Godot;

public partial class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode { Begin = 0, Center = 1 }

    public AlignmentMode Alignment { get; set; }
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
}

public partial class FlowContainer : Container
{
}

public partial class HFlowContainer : FlowContainer
{
}

public partial class CenterContainer : Container
{
}

public partial class MarginContainer : Container
{
}

public partial class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;
}

public partial class TabContainer : Container
{
}

public partial class SubViewportContainer : Container
{
    public SubViewportContainer() => MouseFilter = MouseFilterEnum.Stop;

    public bool Stretch { get; set; }
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode { Disabled = 0, Auto = 1 }

    public new class PropertyName : Control.PropertyName
    {
        public static readonly StringName ScrollVertical = "scroll_vertical";
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public int ScrollVertical { get; set; }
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
