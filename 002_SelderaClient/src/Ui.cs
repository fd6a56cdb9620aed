using System;
using Godot;

namespace Seldera.Client;

/**
 * Small helpers for composing UI from code — panels, flat labels and buttons,
 * all kept in one place so the scenes stay thin.
 */
public static class Ui
{
    public static StyleBoxFlat Box(Color bg, Color borderColor, int radius, int border = 0, int pad = 6)
    {
        // Vertical padding is 60% of horizontal, so pad 14 gives 14 left and right and 8.4 top and
        // bottom.
        var sb = new StyleBoxFlat { BgColor = bg, BorderColor = borderColor };
        sb.SetBorderWidthAll(border);
        sb.SetCornerRadiusAll(radius);
        sb.ContentMarginLeft = sb.ContentMarginRight = pad;
        sb.ContentMarginTop = sb.ContentMarginBottom = pad * 0.6f;
        return sb;
    }

    /** The look every screen sets on its root: flat dark buttons and fields in the palette with
     *  light text. Buttons of every kind (option, check) inherit the Button entries. */
    public static Theme BuildTheme()
    {
        var t = new Theme();
        var edge = new Color("2c353e");
        t.SetStylebox("normal", "Button", Box(Palette.PanelBg2, edge, 4, 1));
        t.SetStylebox("hover", "Button", Box(new Color("26303a"), Palette.Flux, 4, 1));
        t.SetStylebox("pressed", "Button", Box(new Color("2f3c48"), Palette.Flux, 4, 1));
        t.SetStylebox("disabled", "Button", Box(Palette.PanelBg, edge, 4, 1));
        t.SetStylebox("focus", "Button", Box(Colors.Transparent, Palette.Flux, 4, 1));
        t.SetStylebox("normal", "LineEdit", Box(Palette.PanelBg2, edge, 4, 1));
        t.SetStylebox("panel", "PanelContainer", Box(Palette.PanelBg, edge, 6, 1, 10));
        foreach (var type in new[] { "Button", "Label", "LineEdit" })
            t.SetColor("font_color", type, Palette.Text);
        t.SetColor("font_disabled_color", "Button", Palette.TextDim);
        return t;
    }

    public static Label Label(string text, int size = 14, Color? color = null, bool wrap = false)
    {
        // Labels ignore the mouse, so clicks reach whatever lies beneath.
        var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size);
        if (color != null) l.AddThemeColorOverride("font_color", color.Value);
        // When wrapping, the container sets the width, and the label itself asks for only 10
        // pixels.
        if (wrap) { l.AutowrapMode = TextServer.AutowrapMode.WordSmart; l.CustomMinimumSize = new Vector2(10, 0); }
        return l;
    }

    public static Button Button(string text, Action onPressed, int size = 13)
    {
        // Buttons never take keyboard focus, so keys never activate them.
        var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        b.AddThemeFontSizeOverride("font_size", size);
        b.Pressed += onPressed;
        return b;
    }

    /** A section header — small dimmed caps followed by a thin rule, used to group
     *  panels so they read as distinct sections rather than one undifferentiated
     *  run of labels. */
    public static Control Header(string text, Color? color = null)
    {
        var row = new HBoxContainer();
        row.AddChild(Label(text.ToUpperInvariant(), 12, color ?? Palette.TextDim));
        // The rule is 1 pixel tall at 25% alpha of the header colour, and it fills the rest of the
        // row.
        var rule = new ColorRect { Color = new Color(color ?? Palette.TextDim, 0.25f), CustomMinimumSize = new Vector2(0, 1), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddChild(rule);
        return row;
    }

    public static void Clear(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            // The child is detached at once because QueueFree waits until the end of the frame.
            // Otherwise old children would still sit in the grid when new ones are added in the
            // same frame.
            n.RemoveChild(c);
            c.QueueFree();
        }
    }
}
