/*
 * Shows a hidden, centred panel with a per-player stats table and the match chat log, filled from
 * the session's world. Init must supply a session before Open does anything. Open rebuilds the
 * header row and one row of labels per player, resets the chat list, shows the panel and calls
 * Refresh. While the panel is visible, _Process calls Refresh every frame. Refresh rewrites every
 * cell, appends any chat not yet listed, re-centres the panel when its content size changes, and
 * closes the panel once the session has no match.
 */
using System.Collections.Generic;
using Godot;
using Seldera.Sim.Net;

namespace Seldera.Client;

/**
 * Centred panel with a small table — Flux gained/spent, combat, infra and total built,
 * units lost. Per minute of *active* time, not clock time.
 */
public partial class StatsPanel : PanelContainer
{
    private GameSession? _session;
    /// <summary>
    /// One label array per player, indexed like Columns, in the order of World.Players when Open
    /// ran.
    /// </summary>
    private readonly List<Label[]> _rows = new();
    private Label _title = null!;
    private GridContainer _grid = null!;
    // Match chat received this session, listed below the table.
    private Label _chatHeader = null!; private ScrollContainer _chatScroll = null!; private VBoxContainer _chatList = null!;
    /// <summary>
    /// Number of session chat messages already added to _chatList, so Refresh appends only newer
    /// ones; Open resets it to zero along with the list.
    /// </summary>
    private int _chatShown;

    /// <summary>
    /// Refresh writes cells by fixed index, so this order must match it: odd indices hold totals
    /// and the following even index holds that total's per-minute rate.
    /// </summary>
    private static readonly string[] Columns =
        { "Player", "Flux gained", "/min", "Flux spent", "/min", "Combat built", "/min",
          "Infra built", "/min", "Total built", "/min", "Units lost", "/min" };

    public void Init(GameSession session) => _session = session;

    public override void _Ready()
    {
        // Hidden until Open; Stop keeps clicks on the panel from reaching controls beneath it.
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", Ui.Box(new Color(0.05f, 0.07f, 0.09f, 0.94f), new Color("2c3540"), 6, 1, 14));
        SetAnchorsPreset(LayoutPreset.Center);
        GrowHorizontal = GrowDirection.Both; GrowVertical = GrowDirection.Both;

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 10);

        var head = new HBoxContainer();
        _title = Ui.Label("", 18);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_title);
        head.AddChild(Ui.Button("Close (Esc)", Close, 12));
        outer.AddChild(head);

        // The grid fills left to right, so header labels and each row's cells must be added in
        // column order to line up.
        _grid = new GridContainer { Columns = Columns.Length };
        _grid.AddThemeConstantOverride("h_separation", 14);
        _grid.AddThemeConstantOverride("v_separation", 6);
        outer.AddChild(_grid);

        outer.AddChild(Ui.Label("Flux gained = pulse income + scavenge refunds. Infra = Relays, Nodejacks, " +
                                "Claim Beacons; combat = workshop and element units. Units are structures " +
                                "only (not flyers); Nodejacks retiring on an empty Arcite Crystal aren't losses.",
                                11, Palette.TextDim, true));
        _chatHeader = Ui.Label("Chat", 14, Palette.TextDim);
        outer.AddChild(_chatHeader);
        _chatScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 170), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _chatList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _chatList.AddThemeConstantOverride("separation", 1);
        _chatScroll.AddChild(_chatList);
        outer.AddChild(_chatScroll);
        AddChild(outer);
    }

    public void Toggle()
    {
        if (Visible)
            Close();
        else
            Open();
    }

    public void Open()
    {
        // The comparison with true also rejects a missing session.
        if (_session?.HasMatch != true)
            return;
        // The grid is rebuilt on every Open so the rows follow the current player list.
        Ui.Clear(_grid);
        _rows.Clear();
        foreach (string h in Columns)
        {
            var lbl = Ui.Label(h, 12, Palette.TextDim);
            if (h != "Player")
                lbl.HorizontalAlignment = HorizontalAlignment.Right;
            _grid.AddChild(lbl);
        }

        foreach (var p in _session.World.Players)
        {
            var cells = new Label[Columns.Length];
            for (int c = 0; c < cells.Length; c++)
            {
                // The name cell takes the player's colour; totals at odd indices use normal text
                // and rates at even indices are dimmed.
                cells[c] = Ui.Label("", 14, c == 0 ? Palette.Player(p.ColorIndex).Lightened(0.2f)
                                                   : c % 2 == 0 ? Palette.TextDim : Palette.Text);
                if (c > 0)
                    cells[c].HorizontalAlignment = HorizontalAlignment.Right;
                _grid.AddChild(cells[c]);
            }

            _rows.Add(cells);
        }

        Ui.Clear(_chatList); _chatShown = 0;
        // In a networked session the chat section shows even when empty; otherwise it appears only
        // if there is chat.
        _chatHeader.Visible = _chatScroll.Visible = _session.IsNetworked || _session.Chat.Count > 0;
        Visible = true;
        Refresh();
    }

    public void Close() => Visible = false;

    public override void _Process(double delta)
    {
        if (Visible)
            Refresh();
    }

    private void Refresh()
    {
        if (_session?.HasMatch != true)
        {
            Close();
            return;
        }

        var w = _session.World;
        // Truncates to whole seconds, so 125.7 seconds shows as 02:05.
        int seconds = (int)w.Time;
        _title.Text = $"Match stats  ·  {seconds / 60:00}:{seconds % 60:00}";
        // Bounded by both counts so that a player list which grew after Open cannot index past
        // _rows.
        for (int i = 0; i < _rows.Count && i < w.Players.Count; i++)
        {
            var p = w.Players[i];
            var s = p.Stats;
            double minutes = s.ActiveSeconds(w.Time) / 60.0;
            // Shows a dash until 30 active seconds have passed; rates under 10 keep one decimal,
            // so 12 units over 1.5 minutes gives 8.0, and 45 Flux over 1.5 minutes gives 30.
            string Rate(double v) => minutes < 0.5 ? "–" : (v / minutes).ToString(v / minutes < 10 ? "0.0" : "0");
            var cells = _rows[i];
            // The team suffix appears only with more than two players, and the team is shown
            // counting from one.
            string team = w.Players.Count > 2 ? $"  (team {p.Team + 1})" : "";
            cells[0].Text = p.Name + team + (p.Eliminated ? "  · out" : "");
            cells[1].Text = $"{s.FluxGained:0}";
            cells[2].Text = Rate(s.FluxGained);
            cells[3].Text = $"{s.FluxSpent:0}";
            cells[4].Text = Rate(s.FluxSpent);
            cells[5].Text = $"{s.CombatPlaced}";
            cells[6].Text = Rate(s.CombatPlaced);
            cells[7].Text = $"{s.InfraPlaced}";
            cells[8].Text = Rate(s.InfraPlaced);
            cells[9].Text = $"{s.UnitsPlaced}";
            cells[10].Text = Rate(s.UnitsPlaced);
            cells[11].Text = $"{s.UnitsLost}";
            cells[12].Text = Rate(s.UnitsLost);
        }

        while (_chatShown < _session.Chat.Count)
        {
            // Reveals the chat section once a first message arrives, even if Open hid it.
            _chatHeader.Visible = _chatScroll.Visible = true;
            _chatList.AddChild(ChatText.Row(w, _session.Chat[_chatShown++], 13, 10f));
            // Deferred so the large value is applied after the new row is laid out, scrolling the
            // list to its newest message.
            _chatScroll.SetDeferred(ScrollContainer.PropertyName.ScrollVertical, 1000000);
        }

        // Resized only when the content size changed; ResetSize shrinks or grows the panel to fit,
        // and the preset then re-centres it at that size.
        if (!Size.IsEqualApprox(GetCombinedMinimumSize()))
        {
            ResetSize();
            SetAnchorsAndOffsetsPreset(LayoutPreset.Center, LayoutPresetMode.KeepSize);
        }
    }
}
