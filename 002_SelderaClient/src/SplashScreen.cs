/*
 * Builds a full-screen splash with a dark backdrop, a centred studio logo and name, optional scene
 * art and title labels. One tween fades the whole control in over 0.5 s, holds for 2.4 s, fades
 * out over 0.5 s and then calls Finish. A mouse press on the control or an unhandled key press
 * calls Skip, which replaces that tween with a 0.2 s fade-out that also ends in Finish. The _done
 * flag lets Finished fire at most once, whichever path reaches Finish first.
 */
using System;
using Godot;

namespace Seldera.Client;

/// <summary>
/// The opening studio splash. Fades in, holds, fades out, then raises Finished.
/// ANY key or click skips it straight away. The host decides what comes next (the
/// title screen), so this class knows nothing about navigation.
/// </summary>
public partial class SplashScreen : Control
{
    /// <summary>
    /// Both fades use this value, so an unskipped run takes 0.5 + 2.4 + 0.5 = 3.4 seconds.
    /// </summary>
    private const float FadeSeconds = 0.5f;
    private const float HoldSeconds = 2.4f;

    /// <summary>
    /// Kept so that Skip can kill the running sequence before it starts its shorter fade.
    /// </summary>
    private Tween? _tween;
    /// <summary>
    /// Set by the first Finish call; it blocks a second Finished event and turns later Skip calls
    /// into no-ops.
    /// </summary>
    private bool _done;

    public event Action? Finished;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();
        // Stop lets clicks on the splash reach _GuiInput, and the children are set to Ignore so
        // they do not take those clicks first.
        MouseFilter = MouseFilterEnum.Stop;

        ColorRect backdrop = new() { Color = new Color("0b0f13"), MouseFilter = MouseFilterEnum.Ignore };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        CenterContainer center = new() { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        VBoxContainer col = new() { MouseFilter = MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 18);
        center.AddChild(col);

        HBoxContainer row = new() { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 14);
        col.AddChild(row);

        // A missing logo file returns null, and the row then holds only the studio name.
        Texture2D? logo = Branding.Load(Branding.Logo);
        if (logo != null)
        {
            row.AddChild(new TextureRect
            {
                Texture = logo,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(84, 84),
            });
        }
        VBoxContainer name = new() { Alignment = BoxContainer.AlignmentMode.Center };
        name.AddThemeConstantOverride("separation", 0);
        name.AddChild(Ui.Label(Branding.Studio.ToUpperInvariant(), 24, Branding.Red));
        name.AddChild(Ui.Label("presents", 13, Palette.TextDim));
        row.AddChild(name);

        Texture2D? scene = Branding.Load(Branding.Scene);
        if (scene != null)
        {
            col.AddChild(new TextureRect
            {
                Texture = scene,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(980, 450),
            });
        }

        Label title = Ui.Label("ARCFRONT", 40, Palette.Flux);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(title);

        Label note = Ui.Label("working title", 13, Palette.TextDim);
        note.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(note);

        // The splash starts fully transparent, and only the alpha channel is tweened, so every
        // child fades with the parent through Modulate.
        Modulate = new Color(1, 1, 1, 0);
        _tween = CreateTween();
        _tween.TweenProperty(this, "modulate:a", 1.0, FadeSeconds);
        _tween.TweenInterval(HoldSeconds);
        _tween.TweenProperty(this, "modulate:a", 0.0, FadeSeconds);
        // This runs after the fade-out, so Finished is raised only once the splash is invisible.
        _tween.TweenCallback(Callable.From(Finish));
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only presses count, because a release during the 0.2 s skip fade would call Skip again
        // and restart that fade.
        if (e is InputEventMouseButton mb && mb.Pressed) Skip();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Only unhandled keys are used, so a key that another node consumes does not skip the
        // splash.
        if (e is InputEventKey k && k.Pressed) Skip();
    }

    private void Skip()
    {
        if (_done) return;
        // Killing the old tween first stops it from calling Finish later or from fading the alpha
        // back in.
        _tween?.Kill();
        _tween = CreateTween();
        _tween.TweenProperty(this, "modulate:a", 0.0, 0.2);
        _tween.TweenCallback(Callable.From(Finish));
    }

    private void Finish()
    {
        // Both the normal tween and the skip tween end here, and this guard keeps Finished to a
        // single invocation.
        if (_done) return;
        _done = true;
        Finished?.Invoke();
    }
}
