// Stand-in for the Godot engine API (not the engine): Label, LineEdit and RichTextLabel, the members the Seldera client
// calls. Text is kept as given (a focused LineEdit also takes typed keys); Label and LineEdit estimate their minimum
// size from it and the font size; nothing is drawn.
using System;
using System.Linq;
using System.Text;

namespace Godot;

public partial class TextServer : RefCounted
{
    public enum AutowrapMode { Off = 0, WordSmart = 3 }
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public int VisibleCharacters { get; set; } = -1;

    // Wrapped or clipped, it asks for no width; wrapped, each line takes as many lines as its width needs.
    internal override Vector2 OwnMinimumSize()
    {
        var size = TextSize(Text);
        if (AutowrapMode == TextServer.AutowrapMode.Off && !ClipText) return size;
        var lines = Text.Split('\n');
        float wrapped = AutowrapMode == TextServer.AutowrapMode.Off || Size.X <= 0 ? lines.Length
            : lines.Sum(line => Math.Max(1, MathF.Ceiling(TextSize(line).X / Size.X)));
        return new Vector2(0, size.Y / lines.Length * wrapped);
    }
}

public partial class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);

    public event TextSubmittedEventHandler TextSubmitted;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextSubmitted = "text_submitted";
    }

    public LineEdit() => FocusMode = FocusModeEnum.All;

    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;

    // Room for a few characters, within its style box.
    internal override Vector2 OwnMinimumSize() => TextSize("MMMM") + new Vector2(12, 8);

    /// <summary>When focused, as in Godot: Enter submits, a key with a character types it; both are accepted.</summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true } k) return;
        if (k.Keycode is Key.Enter or Key.KpEnter) TextSubmitted?.Invoke(Text);
        else if (Editable && k.Unicode >= 32 && (MaxLength <= 0 || Text.Length < MaxLength)) Text += char.ConvertFromUtf32((int)k.Unicode);
        else return;
        AcceptEvent();
    }
}

public partial class RichTextLabel : Control
{
    private readonly StringBuilder _text = new();

    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool FitContent { get; set; }
    public bool ScrollActive { get; set; } = true;

    public void AddText(string text) => _text.Append(text);
    public void PushColor(Color color) { }
    public void Pop() { }

    /// <summary>The text added so far, without its colours.</summary>
    public string GetParsedText() => _text.ToString();
}
