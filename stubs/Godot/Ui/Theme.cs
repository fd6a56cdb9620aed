// Stand-in for the Godot engine API (not the engine): Theme, StyleBox, StyleBoxFlat, Font and ThemeDB, the members the
// Seldera client calls. They only hold the values they are given.
using System.Collections.Generic;

namespace Godot;

public partial class Theme : Resource
{
    private readonly Dictionary<(string, string), StyleBox> _styleboxes = new();
    private readonly Dictionary<(string, string), Color> _colors = new();

    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _styleboxes[(themeType.ToString(), name.ToString())] = texture;
    public void SetColor(StringName name, StringName themeType, Color color) => _colors[(themeType.ToString(), name.ToString())] = color;
}

public partial class Font : Resource
{
}

public static class ThemeDB
{
    public static Font FallbackFont { get; set; } = new();
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    internal int BorderWidth { get; private set; }
    internal int CornerRadius { get; private set; }

    public void SetBorderWidthAll(int width) => BorderWidth = width;
    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
}
