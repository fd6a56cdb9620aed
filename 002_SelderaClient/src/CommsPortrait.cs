/*
 * Draws a square comms portrait for a speaker. SetSpeaker normalises the expression, derives
 * initials from the name and looks for a PNG in the speaker's portrait folder, falling back to the
 * neutral one. Lookups, including misses stored as null, are cached per path so repeats skip the
 * resource loader. _Draw fits the found texture inside the frame, or paints a placeholder with
 * initials in the speaker colour.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Seldera.Client;

public partial class CommsPortrait : Control
{
    private readonly Dictionary<string, Texture2D> _textures = new();
    private Texture2D _texture;
    private string _speaker = "";
    private string _name = "";
    private string _expression = "";
    private string _initials = "";
    private Color _color;

    public string ResolvedPortraitPath { get; private set; }

    public CommsPortrait()
    {
        CustomMinimumSize = new Vector2(112, 112);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
    }

    public void SetSpeaker(string speaker, string name, Color color, string expression = null)
    {
        // Null or blank becomes "neutral"; otherwise trimmed and lowercased, so " Angry" and
        // "angry" resolve to one file.
        expression = string.IsNullOrWhiteSpace(expression)
            ? "neutral"
            : expression.Trim().ToLowerInvariant();
        // Unchanged input keeps the current texture and skips the redraw.
        if (_speaker == speaker && _name == name && _expression == expression && _color == color) return;
        _speaker = speaker;
        _name = name;
        _expression = expression;
        _color = color;
        // The first character of each space-separated word, e.g. "Ada Lin" gives "AL".
        _initials = string.Concat(name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p[0]));
        _texture = null;
        ResolvedPortraitPath = null;
        // Only ASCII letters, digits, '-' and '_' pass, so neither part can add separators or dots
        // to the resource path.
        if (SafePart(speaker))
        {
            if (SafePart(expression))
                TryTexture($"res://assets/portraits/{speaker}/{expression}.png");
            // The neutral fallback runs only when the first try failed and used a different path.
            if (_texture == null && expression != "neutral")
                TryTexture($"res://assets/portraits/{speaker}/neutral.png");
        }
        QueueRedraw();
    }

    private static bool SafePart(string part)
        => part.Length > 0
            && part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private void TryTexture(string path)
    {
        // A missing file is cached as null, so it is not probed again.
        if (!_textures.TryGetValue(path, out var texture))
        {
            texture = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
            _textures[path] = texture;
        }
        if (texture == null) return;
        _texture = texture;
        ResolvedPortraitPath = path;
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.03f, 0.05f, 0.07f));
        if (_texture != null)
        {
            var inner = Size - Vector2.One * 4;
            var imageSize = _texture.GetSize();
            // Fit by the tighter axis: inner 108x108 and image 216x432 give zoom 0.25, drawn
            // 54x108 and centred.
            float zoom = Mathf.Min(inner.X / imageSize.X, inner.Y / imageSize.Y);
            var drawSize = imageSize * zoom;
            DrawTextureRect(_texture, new Rect2((Size - drawSize) * 0.5f, drawSize), false);
        }
        else
        {
            DrawCircle(new Vector2(Size.X * 0.5f, Size.Y * 0.30f), Size.X * 0.16f,
                new Color(_color, 0.45f));
            DrawStyleBox(Ui.Box(new Color(_color, 0.3f), Colors.Transparent,
                    radius: 12),
                new Rect2(Size.X * 0.18f, Size.Y * 0.50f, Size.X * 0.64f, Size.Y * 0.27f));
            DrawString(ThemeDB.FallbackFont, new Vector2(8, Size.Y - 7), _initials + " / COMMS",
                HorizontalAlignment.Left, -1, 10, _color);
        }
        DrawRect(new Rect2(Vector2.One, Size - Vector2.One * 2), new Color(_color, 0.55f), false, 1);
    }
}
