using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Net;

namespace Seldera.Client;

/// <summary>
/// Team chat overlay: the last few lines fade out, Enter opens a field to type to everyone,
/// Shift+Enter to your team only.
/// Mouse-transparent, so it never steals clicks from the controls below it.
/// </summary>
public partial class ChatBox : VBoxContainer
{
    public const float Width = 460;// pre-wrap width

    public static double Hold = 10, Fade = 2;
    public static int MaxLines = 6;

    GameSession _session;
    LineEdit _input;
    Label _hint;
    VBoxContainer _feed;
    /// <summary>
    /// Oldest first. Each row is paired with its arrival time in engine seconds, which _Process
    /// compares against.
    /// </summary>
    readonly List<(Control row, double at)> _rows = new();

    public void Init(GameSession session)
    {
        _session = session;
        session.ChatReceived += OnChat;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);

        _feed = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _feed.AddThemeConstantOverride("separation", 1);
        AddChild(_feed);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _input = new LineEdit
        {
            MaxLength = ChatLine.MaxLength,
            PlaceholderText = "Message",
            CustomMinimumSize = new Vector2(Width * 0.62f, 0),
            Visible = false,
        };
        // Clicking away from the field closes it without sending.
        _input.FocusExited += Close;
        row.AddChild(_input);
        _hint = Ui.Label("", 11, Palette.TextDim);
        _hint.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _hint.Visible = false;
        row.AddChild(_hint);
        AddChild(row);
    }

    /// <summary>Match changed; drop the last match's transcript.</summary>
    public void Clear()
    {
        foreach (var (row, _) in _rows)
            row.QueueFree();
        _rows.Clear();
        Close();
    }

    bool HasTeammates
    {
        get
        {
            var w = _session.World;
            var me = w.PlayerById(_session.LocalPlayerId);
            return w.Players.Any(p => p.Id != me.Id && p.Team == me.Team);
        }
    }

    /// <summary>
    /// Enter opens the field; Enter/Shift+Enter sends. Handled before event propagation so
    /// opening doesn't leave a stray letter in the field, and so the keys beneath don't fire
    /// while you're typing.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        // Key repeats are ignored, so holding Enter can't open the field and then send from it.
        if (e is not InputEventKey k || !k.Pressed || k.Echo || _session?.HasMatch != true
            || !_session.IsNetworked || !IsVisibleInTree()) return;

        bool enter = k.Keycode is Key.Enter or Key.KpEnter;

        if (_input.Visible)
        {
            if (enter)
            {
                // Shift+Enter = "just team" — needs a team to chat with.
                string text = _input.Text;
                // With no teammates, Shift is ignored and the message goes to everyone.
                bool teamOnly = k.ShiftPressed && HasTeammates;
                Close();
                // Blank or whitespace-only text is not sent, but the field still closes.
                if (text.Trim().Length > 0)
                    _session.SendChat(text, teamOnly);
                GetViewport().SetInputAsHandled();
            }
            else if (k.Keycode == Key.Escape)
            {
                Close();
                GetViewport().SetInputAsHandled();
            }
        }
        else if (enter && GetViewport().GuiGetFocusOwner() is not LineEdit)
        {
            // Not typing into some other field (e.g. the game-setup dialog).
            Open();
            GetViewport().SetInputAsHandled();
        }
    }

    void Open()
    {
        _input.Text = "";
        _input.Visible = true;
        _input.GrabFocus();
        _hint.Text = HasTeammates ? "Enter: all · Shift+Enter: team · Esc: cancel" : "Enter: send · Esc: cancel";
        _hint.Visible = true;
    }

    void Close()
    {
        // ReleaseFocus raises FocusExited, which calls Close again. This guard makes that second
        // call do nothing.
        if (!_input.Visible) return;
        _input.Visible = false;
        _input.ReleaseFocus();
        _hint.Visible = false;
    }

    void OnChat(ChatLine c)
    {
        // Ignore lines that don't come from a known player.
        if (c.Player < 0) return;

        var row = ChatText.Row(_session.World, c, 14, Width);
        _feed.AddChild(row);
        _rows.Add((row, Time.GetTicksMsec() / 1000.0));
        // Drops the oldest rows beyond MaxLines. Faded rows are only hidden, so this is what
        // finally removes them.
        while (_rows.Count > MaxLines)
        {
            _rows[0].row.QueueFree();
            _rows.RemoveAt(0);
        }
    }

    public override void _Process(double delta)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        foreach (var (row, at) in _rows)
        {
            double age = now - at;
            // While the field is open, every kept row shows at full strength regardless of age.
            float a = _input.Visible || age < Hold ? 1f : (float)System.Math.Max(0, 1 - (age - Hold) / Fade);
            // Capped at 0.9, so even a fresh line is slightly see-through.
            row.Modulate = new Color(1, 1, 1, 0.9f * a);
            row.Visible = a > 0;
        }
    }
}

/// <summary>
/// Shared chat line markup — one place for the timestamp / name (player-coloured) /
/// optional "(team)" / message look.
/// </summary>
public static class ChatText
{
    public static string Clock(double seconds)
    {
        // Truncates toward zero and minutes don't wrap, so 125.7 gives "02:05" and 3725 gives
        // "62:05".
        int s = (int)seconds; // seconds-precise
        return $"{s / 60:00}:{s % 60:00}";
    }

    /// <summary>
    /// The whole line as one wrapping rich-text row.
    /// </summary>
    public static RichTextLabel Row(World w, ChatLine c, int size, float width)
    {
        var r = new RichTextLabel
        {
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(width, 0),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        r.AddThemeFontSizeOverride("normal_font_size", size);
        r.AddThemeConstantOverride("outline_size", 4);
        r.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));

        Add(r, "[" + Clock(c.Time) + "] ", Palette.TextDim);
        // A player number outside the player list is shown the same as having no speaker.
        if (c.Player < 0 || c.Player >= w.Players.Count)
        {
            // No known speaker: the message alone, in dim grey.
            Add(r, c.Text, Palette.TextDim);
            return r;
        }
        var sp = w.PlayerById(c.Player);
        Add(r, sp.Name, Palette.Player(sp.ColorIndex).Lightened(0.25f));
        if (c.TeamOnly) Add(r, " (team)", Palette.TextDim);
        Add(r, ": " + c.Text, Palette.Text);
        return r;
    }

    static void Add(RichTextLabel t, string text, Color color)
    {
        // Push and Pop are paired so each segment's colour stays within that segment.
        t.PushColor(color);
        t.AddText(text);
        t.Pop();
    }
}
