using Godot;

namespace Seldera.Client;

/// <summary>
/// Studio branding assets for the title screen and splash. Loaded
/// defensively: if a file is missing the screen still works, just without the art.
/// </summary>
public static class Branding
{
    public const string Studio = "Brass Heron Games";
    public const string Logo = "res://assets/branding/ats_logo.png";
    public const string Scene = "res://assets/branding/splash_scene.png";

    /// <summary>
    /// Returns null when the asset is absent instead of failing; callers skip that art on null.
    /// </summary>
    public static Texture2D? Load(string path)
        => ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;

    /// <summary>The studio's signature red.</summary>
    public static readonly Color Red = new("E83618");
}
