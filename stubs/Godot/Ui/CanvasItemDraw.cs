// Stand-in for the Godot engine API (not the engine): the CanvasItem Draw* calls the Seldera client makes. There is no
// renderer, so each call is dropped.
namespace Godot;

public partial class CanvasItem
{
    /// <summary>
    /// Godot reports an error when a Draw* call comes from outside _draw or its draw notification;
    /// here a call from anywhere is simply dropped.
    /// </summary>
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1, float dash = 2, bool aligned = true, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, Color? modulate = null) { }
}
