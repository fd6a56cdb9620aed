/*
 * Runs an in-game map laboratory: it builds its own two-pane UI in _Ready, then Open sets the seed
 * and player count, rebuilds the parameter rows and generates a preview. Each parameter row reads
 * and writes the live balance config directly through getter and setter lambdas, and every edit
 * schedules a short-delayed regeneration that _Process carries out. Regenerate builds a fresh
 * Simulation from the current data, steps it to the preview minute, paints one pixel per tile and
 * writes stats and reachability notes. Save edits the raw balance.json text through BalanceFile,
 * and Revert reloads it through the delegate passed to Init, which must be called before Open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// Interactive map generator: preview with a live seed, editable generation parameters,
/// player count switch, and save back to balance.json.
///
/// Save uses text edits on the raw file (BalanceFile).
public partial class MapLab : Control
{
    /// <summary>
    /// Starts at 1, and SetSeed clamps to at least 1, so seeds set from the buttons, keys or text
    /// box are never 0.
    /// </summary>
    private ulong _seed = 1;
    /// <summary>
    /// Open and the picker only ever set 2 or 4; this chooses the sizes key ("2" or "4") and how
    /// many PlayerSetups Regenerate creates.
    /// </summary>
    private int _players = 2;
    /// <summary>
    /// Simulated minutes to run before drawing, so spawned crystals by that time show in amber; it
    /// is never saved.
    /// </summary>
    private double _previewMinute = 10;

    /// <summary>
    /// Delegates are called on every Data access rather than cached, so after Revert reloads, all
    /// shortcuts below reach the new objects.
    /// </summary>
    private Func<GameData> _getData;
    /// <summary>
    /// Revert treats a null result as a failed reload.
    /// </summary>
    private Func<GameData> _reloadData;

    private TextureRect _preview;
    private Label _stats;
    private Label _status;
    private LineEdit _seedEdit;
    private OptionButton _playersPick;
    private CheckBox _mirrorCheck;
    /// <summary>
    /// Emptied and refilled by RebuildParams whenever the player count changes or data is reverted.
    /// </summary>
    private VBoxContainer _params;

    /// <summary>
    /// Raised by "Play this map" with the seed and player count currently previewed.
    /// </summary>
    public event Action<ulong, int> PlayRequested;
    public event Action CloseRequested;

    /// <summary>
    /// Each of these four shortcuts goes through _getData, so none may be used before Init.
    /// </summary>
    private GameData Data => _getData();
    private BalanceConfig B => Data.Balance;
    private MapConfig M => B.Map;
    private NodeSpawnConfig Spawn => B.Economy.NodeSpawn;

    public void Init(Func<GameData> getData, Func<GameData> reloadData)
    {
        _getData = getData;
        _reloadData = reloadData;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();
        // Stops clicks from passing through the lab to whatever is drawn underneath it.
        MouseFilter = MouseFilterEnum.Stop;

        // The backdrop ignores the mouse so it never swallows clicks meant for the controls above
        // it.
        var backdrop = new ColorRect { Color = Palette.Water0, MouseFilter = MouseFilterEnum.Ignore };
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(backdrop);

        var root = new HBoxContainer();
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        root.AddThemeConstantOverride("separation", 0);
        AddChild(root);

        // Left: the map preview.
        var left = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var previewHolder = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            previewHolder.AddThemeConstantOverride("margin_" + side, 14);
        _stats = Ui.Label("", 14, null, true);
        left.AddChild(_stats);
        _preview = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        left.AddChild(_preview);
        left.AddChild(Ui.Label("Grey: land (shade = island) · cyan: starting Arcite Crystals (richer: teal, then silver) · amber: spawned by the preview minute · squares: Cores", 12, Palette.TextDim, true));
        previewHolder.AddChild(left);
        root.AddChild(previewHolder);

        // Right: parameter panel.
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(440, 0), SizeFlagsVertical = SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("262e36"), 0, 0, 12));
        root.AddChild(panel);
        var box = new VBoxContainer();
        panel.AddChild(box);

        var top = new HBoxContainer();
        var title = Ui.Label("Map Lab", 20);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(title);
        top.AddChild(Ui.Button("Close (F6)", () => CloseRequested?.Invoke(), 13));
        box.AddChild(top);

        // Seed.
        var seedRow = new HBoxContainer();
        seedRow.AddChild(Ui.Label("Seed", 13, Palette.TextDim));
        // The decrement floors at 1, so the unsigned seed never wraps around to its maximum value.
        seedRow.AddChild(Ui.Button("◀", () => SetSeed(_seed > 1 ? _seed - 1 : 1), 13));
        _seedEdit = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill, Text = "1" };
        // Unparseable text leaves the seed unchanged; the bad text stays in the box until the next
        // SetSeed rewrites it.
        _seedEdit.TextSubmitted += txt => { if (ulong.TryParse(txt.Trim(), out var s)) SetSeed(s); };
        // Only applies a changed value, so pressing Enter and then leaving the box does not
        // regenerate twice.
        _seedEdit.FocusExited += () => { if (ulong.TryParse(_seedEdit.Text.Trim(), out var s) && s != _seed) SetSeed(s); };
        seedRow.AddChild(_seedEdit);
        seedRow.AddChild(Ui.Button("▶", () => SetSeed(_seed + 1), 13));
        // Random.Shared.Next(1, 1000000) returns 1 to 999999, so the result is already a valid
        // seed.
        seedRow.AddChild(Ui.Button("Random", () => SetSeed((ulong)Random.Shared.Next(1, 1000000)), 13));
        box.AddChild(seedRow);

        // Players.
        var playersRow = new HBoxContainer();
        playersRow.AddChild(Ui.Label("Players", 13, Palette.TextDim));
        _playersPick = new OptionButton { FocusMode = FocusModeEnum.None };
        _playersPick.AddItem("1v1 (2 players)");
        _playersPick.AddItem("4 players");
        // Index 0 means 2 players and index 1 means 4; the rows are rebuilt because the size keys
        // depend on the player count.
        _playersPick.ItemSelected += i => { _players = i == 0 ? 2 : 4; RebuildParams(); Regenerate(); };
        playersRow.AddChild(_playersPick);
        _mirrorCheck = new CheckBox { Text = "Mirrored terrain", FocusMode = FocusModeEnum.None,
            TooltipText = "Off (experiment): islands are generated freely over the whole map. Cores and " +
                "crystal spawns stay mirrored (crystals move to the nearest free land)" };
        // Writes straight into the live map config, so the checkbox state is also what Save writes
        // as "symmetric".
        _mirrorCheck.Toggled += on => { M.Symmetric = on; Regenerate(); };
        playersRow.AddChild(_mirrorCheck);
        box.AddChild(playersRow);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _params = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(_params);
        box.AddChild(scroll);

        _status = Ui.Label("", 12, Palette.TextDim, true);
        box.AddChild(_status);

        var btns = new HBoxContainer();
        btns.AddChild(Ui.Button("Play this map", () => PlayRequested?.Invoke(_seed, _players), 14));
        btns.AddChild(Ui.Button("Save to balance.json", Save, 14));
        btns.AddChild(Ui.Button("Revert", Revert, 14));
        box.AddChild(btns);
    }

    public void Open(ulong seed, int players)
    {
        _seed = seed;
        // Counts of 2 or fewer become 2 and anything larger becomes 4; for example, 3 players
        // opens as 4.
        _players = players <= 2 ? 2 : 4;
        _playersPick.Selected = _players == 2 ? 0 : 1;
        _seedEdit.Text = _seed.ToString();
        // No signal, so Toggled does not write M.Symmetric back and regenerate before the rows
        // exist.
        _mirrorCheck.SetPressedNoSignal(M.Symmetric);
        RebuildParams();
        Regenerate();
        Visible = true;
    }

    private void SetSeed(ulong seed)
    {
        // Math.Max turns 0 into 1.
        _seed = Math.Max(1UL, seed);
        _seedEdit.Text = _seed.ToString();
        Regenerate();
    }

    public override void _UnhandledKeyInput(InputEvent e)
    {
        // Only key presses while the lab is showing are handled; releases and other input are
        // ignored.
        if (!Visible || e is not InputEventKey k || !k.Pressed) return;
        switch (k.Keycode)
        {
            case Key.Bracketleft:
            case Key.Pageup:
                SetSeed(_seed > 1 ? _seed - 1 : 1);
                break;
            case Key.Bracketright:
            case Key.Pagedown:
                SetSeed(_seed + 1);
                break;
            default:
                // Other keys return before SetInputAsHandled, so they still reach the rest of the
                // scene.
                return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Returns the size entry for the current player count; if it is missing, a default
    /// MapSizeConfig is created and stored, so slider edits land in an entry that generation and
    /// the text save can see.
    /// </summary>
    private MapSizeConfig AreaSize =>
        M.Sizes.TryGetValue(_players == 2 ? "2" : "4", out var s) ? s : M.Sizes[_players == 2 ? "2" : "4"] = new MapSizeConfig();

    // ---- parameters ---------------------------------------------------------
    private sealed record Param(string Section, string Label, string Key,
        double Min, double Max, double Step, Func<double> Get, Action<double> Set, string Tip = "")
    {
        public HSlider Slider;
        public SpinBox Box;
    }

    /// <summary>
    /// Built fresh on each call, so the area keys follow the current player count, for example
    /// "sizes.4.width" in a 4-player lab; list order also sets the order of sections on screen.
    /// </summary>
    private List<Param> Params()
    {
        var area = _players == 2 ? "2" : "4";
        return new List<Param>
        {
            new("Playable area", "Width", $"sizes.{area}.width", 64, 256, 2, () => AreaSize.Width, v => AreaSize.Width = (int)v),
            new("Playable area", "Height", $"sizes.{area}.height", 64, 256, 2, () => AreaSize.Height, v => AreaSize.Height = (int)v),
            new("Playable area", "Core inset", $"sizes.{area}.coreInset", 10, 60, 1, () => AreaSize.CoreInset, v => AreaSize.CoreInset = (int)v,
                "Distance from the map edge to the Core"),

            new("Islands", "Cell area", "cellArea", 60, 600, 5, () => M.CellArea, v => M.CellArea = v,
                "Average tiles per Voronoi cell: smaller = more, smaller islands"),
            new("Islands", "Merge chance", "mergeChance", 0, 1, 0.01, () => M.MergeChance, v => M.MergeChance = v,
                "Chance neighbouring cells join into one island"),
            new("Islands", "Max cells / island", "maxIslandCells", 1, 20, 1, () => M.MaxIslandCells, v => M.MaxIslandCells = (int)v),
            new("Islands", "Water cell chance", "waterCellChance", 0, 0.6, 0.01, () => M.WaterCellChance, v => M.WaterCellChance = v,
                "Share of cells left as open water: the main land/water ratio control"),
            new("Islands", "Min water cells", "minWaterCells", 0, 10, 1, () => M.MinWaterCells, v => M.MinWaterCells = (int)v,
                "Fewest open-water cells per player region (mirrored), topped up if the chance gives fewer. " +
                "Decided before merging"),
            new("Islands", "Max water cells", "maxWaterCells", 0, 20, 1, () => M.MaxWaterCells, v => M.MaxWaterCells = (int)v,
                "Most open-water cells per player region (mirrored); extra ones from the chance stay land. " +
                "0 = no cap; wins over a higher minimum"),
            new("Islands", "Max home island tiles", "maxCoreIslandTiles", 200, 3000, 25, () => M.MaxCoreIslandTiles, v => M.MaxCoreIslandTiles = (int)v,
                "Cap on the home island, so the Core can be approached from several sides. Islands land at " +
                "about 75-100% of it; below ~260 (with the default rivers) it can't always fit and the smallest home found is used"),
            new("Islands", "Min island tiles", "minIslandTiles", 0, 100, 1, () => M.MinIslandTiles, v => M.MinIslandTiles = (int)v),

            new("Rivers", "Width min", "gapMin", 0.5, 16, 0.5, () => M.GapMin, v => M.GapMin = v),
            new("Rivers", "Width max", "gapMax", 0.5, 16, 0.5, () => M.GapMax, v => M.GapMax = v),

            new("Map edge", "Hard border", "edgeMargin", 0, 8, 1, () => M.EdgeMargin, v => M.EdgeMargin = (int)v,
                "Minimum water tiles against the edge"),
            new("Map edge", "Island clearance", "edgeSeedClearance", 0, 40, 1, () => M.EdgeSeedClearance, v => M.EdgeSeedClearance = v,
                "Island cell centres keep this far from the edge"),
            new("Map edge", "Sea cell spacing", "edgeSeaSpacing", 0.3, 3, 0.05, () => M.EdgeSeaSpacing, v => M.EdgeSeaSpacing = v,
                "Sea cells along the edge, in cell widths apart"),
            new("Map edge", "Sea offset min", "edgeSeaOffsetMin", -30, 30, 1, () => M.EdgeSeaOffsetMin, v => M.EdgeSeaOffsetMin = v,
                "How far across the edge sea cells sit (+ = inside the map)"),
            new("Map edge", "Sea offset max", "edgeSeaOffsetMax", -30, 30, 1, () => M.EdgeSeaOffsetMax, v => M.EdgeSeaOffsetMax = v),

            new("Starting crystals", "Crystals per player", "nodesPerPlayer", 0, 40, 1, () => M.NodesPerPlayer, v => M.NodesPerPlayer = (int)v),
            new("Starting crystals", "Min spacing", "nodeMinSpacing", 2, 30, 1, () => M.NodeMinSpacing, v => M.NodeMinSpacing = v),
            new("Starting crystals", "Core exclusion", "nodeCoreExclusion", 0, 40, 1, () => M.NodeCoreExclusion, v => M.NodeCoreExclusion = v),
            new("Starting crystals", "Clump chance", "clumpChance", 0, 1, 0.01, () => M.ClumpChance, v => M.ClumpChance = v),

            new("Crystal spawns", "Flux per crystal", "nodeAmount", 10, 500, 5, () => B.Economy.NodeAmount, v => B.Economy.NodeAmount = v),
            new("Crystal spawns", "Base rate /min", "baseRatePerMinute", 0, 5, 0.05, () => Spawn.BaseRatePerMinute, v => Spawn.BaseRatePerMinute = v,
                "Spawn events per minute (each places a mirrored group)"),
            new("Crystal spawns", "Peak rate /min", "peakRatePerMinute", 0, 10, 0.1, () => Spawn.PeakRatePerMinute, v => Spawn.PeakRatePerMinute = v),
            new("Crystal spawns", "Peak minute", "peakMinute", 0, 40, 0.5, () => Spawn.PeakMinute, v => Spawn.PeakMinute = v),
            new("Crystal spawns", "Spread (min)", "spreadMinutes", 0.5, 20, 0.5, () => Spawn.SpreadMinutes, v => Spawn.SpreadMinutes = v),
            new("Crystal spawns", "Max crystals", "maxNodes", 0, 200, 1, () => Spawn.MaxNodes, v => Spawn.MaxNodes = (int)v),
            new("Crystal spawns", "Mirror search radius", "mirrorSearchRadius", 0, 30, 1, () => Spawn.MirrorSearchRadius, v => Spawn.MirrorSearchRadius = (int)v),
            new("Crystal spawns", "Preview at minute", "", 0, 40, 0.5, () => _previewMinute, v => _previewMinute = v,
                "Lab only: show crystals spawned by this time (nobody harvesting)"),
        };
    }

    /// <summary>
    /// The rows made by the latest RebuildParams; Save reads their keys and getters.
    /// </summary>
    private readonly List<Param> _rows = new();

    private void RebuildParams()
    {
        Ui.Clear(_params);
        _rows.Clear();
        // Starts as null so the first parameter always opens a section header.
        string section = null;
        foreach (var p in Params())
        {
            if (p.Section != section)
            {
                section = p.Section;
                _params.AddChild(Ui.Header(section, Palette.Flux));
            }
            var row = new HBoxContainer { TooltipText = p.Tip };
            var label = Ui.Label(p.Label, 13);
            label.CustomMinimumSize = new Vector2(150, 0);
            label.MouseFilter = MouseFilterEnum.Pass; // so the tip shows over the label text too
            label.TooltipText = p.Tip;
            row.AddChild(label);
            // The slider and spin box share the same range and step, but the spin box allows
            // values beyond both ends, so typed values can go past the slider's limits.
            var slider = new HSlider
            {
                MinValue = p.Min, MaxValue = p.Max, Step = p.Step, Value = p.Get(),
                SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter,
                FocusMode = FocusModeEnum.None, TooltipText = p.Tip,
            };
            p.Slider = slider;
            var box = new SpinBox
            {
                MinValue = p.Min, MaxValue = p.Max, Step = p.Step, Value = p.Get(),
                AllowGreater = true, AllowLesser = true, CustomMinimumSize = new Vector2(90, 0),
                SelectAllOnFocus = true,
            };
            p.Box = box;
            // One flag per row, captured by Changed, so updating one control cannot re-enter
            // through the other.
            var syncing = false;
            // Mirrors the value into both controls, writes it to the config, then pushes the
            // regeneration deadline 0.12 s ahead: edits at 5.00 s and 5.05 s give one regenerate
            // at about 5.17 s.
            void Changed(double v)
            {
                if (syncing) return;
                syncing = true;
                slider.SetValueNoSignal(v);
                box.SetValueNoSignal(v);
                syncing = false;
                p.Set(v);
                _regenAt = Time.GetTicksMsec() / 1000.0 + 0.12; // debounce: regenerate shortly after the last change
            }
            slider.ValueChanged += Changed;
            box.ValueChanged += Changed;
            row.AddChild(slider);
            row.AddChild(box);
            _params.AddChild(row);
            _rows.Add(p);
            // Placed after the row is added, so the amounts list appears directly beneath it.
            if (p.Key == "nodesPerPlayer")
                _params.AddChild(AmountsRow()); // goes right under "Crystals per player"
        }
    }

    /// Free-text row for the list of starting crystal amounts
    /// (empty = all at the spawned crystals' Flux).
    private Control AmountsRow()
    {
        const string Tip = "Flux in each player's starting crystals, one per crystal (as many as Crystals per player), " +
            "dealt out at random each match so every player gets the same amounts. Comma-separated; " +
            "empty = all at the spawned crystals' Flux. Richer than that shows teal, then silver";
        var row = new HBoxContainer { TooltipText = Tip };
        var label = Ui.Label("Flux per crystal", 13);
        label.CustomMinimumSize = new Vector2(150, 0);
        label.MouseFilter = MouseFilterEnum.Pass;
        label.TooltipText = Tip;
        row.AddChild(label);
        var edit = new LineEdit
        {
            Text = string.Join(", ", B.Economy.StartingNodeAmounts.Select(a =>
                a.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))),
            PlaceholderText = "all as spawned",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = Tip,
        };
        // On bad input only the status line changes and the config keeps its old list; good input
        // replaces the list and regenerates at once, without the slider delay.
        void Apply(string text)
        {
            var parsed = ParseAmounts(text);
            if (parsed == null)
            {
                _status.Text = "Flux per crystal: numbers above 0, separated by commas.";
                _status.AddThemeColorOverride("font_color", Palette.Invalid);
                return;
            }
            B.Economy.StartingNodeAmounts = parsed;
            Regenerate();
        }
        edit.TextSubmitted += Apply;
        edit.FocusExited += () => Apply(edit.Text);
        row.AddChild(edit);
        return row;
    }

    /// <summary>
    /// Splits on commas, trimming and dropping empty pieces: "100, 150,,200" gives [100, 150, 200],
    /// empty text gives an empty list, and "100, -5" or "abc" gives null.
    /// </summary>
    private static List<double> ParseAmounts(string text)
    {
        var list = new List<double>();
        foreach (var piece in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!double.TryParse(piece, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0)
                return null;
            list.Add(v);
        }
        return list;
    }

    /// <summary>
    /// -1 means no regeneration is pending; otherwise it holds a deadline in engine seconds.
    /// </summary>
    private double _regenAt = -1;

    public override void _Process(double delta)
    {
        // A pending regeneration waits while the lab is hidden and runs once it is visible again
        // and the deadline has passed.
        if (!Visible || _regenAt < 0 || Time.GetTicksMsec() / 1000.0 < _regenAt) return;
        // Cleared before Regenerate, so a failing generation is not retried every frame.
        _regenAt = -1;
        Regenerate();
    }

    // ---- generate + draw ----------------------------------------------------
    private void Regenerate()
    {
        // Any exception from setup, stepping or analysis ends up on the status line instead of
        // escaping the UI callback.
        try
        {
            var sw = Stopwatch.StartNew();
            // One player per seat, each on its own team with its own colour index.
            var setup = new MatchSetup { Seed = _seed };
            for (var i = 0; i < _players; i++)
                setup.Players.Add(new PlayerSetup { Name = $"P{i + 1}", Team = i, ColorIndex = i });
            var sim = new Simulation(Data, setup);
            var world = sim.World;
            // Nodes that exist before any step count as starting crystals; the rest are treated as
            // spawned by the preview minute.
            var initialCount = world.Nodes.Count;

            // Run the sim up to the preview minute so the preview shows what that minute looks like.
            var ticks = (int)(_previewMinute * 60 * Data.Balance.Sim.TicksPerSecond);
            for (var t = 0; t < ticks; t++) sim.Step();
            var alive = world.Nodes.Where(n => !n.Removed).ToList();
            var spawned = alive.Skip(initialCount).ToList();

            DrawPreview(world, initialCount);

            var map = world.Map;
            // Max would throw on an empty sequence, so a map with no islands reports 0.
            var largest = map.IslandSizes.Count == 0 ? 0 : map.IslandSizes.Max();
            // Report the island the home Core actually sits on.
            var core = world.GetStructure(world.Players[0].CoreId);
            // Looks up the island under the tile at the Core's centre; if there is no first Core,
            // the home size is 0.
            var home = core == null ? 0 : map.IslandSizes[
                map.Island(core.X + core.Size / 2, core.Y + core.Size / 2)];
            var minute = (int)_previewMinute;
            // The fraction of a minute becomes seconds: 10.5 shows as 10:30.
            var second = (int)((_previewMinute - minute) * 60);
            // The largest island is shown as a share of every tile on the map, not of the land
            // only.
            _stats.Text = $"Seed {_seed}  ·  {map.Width}×{map.Height}  ·  land {map.LandFraction():P0}  ·  " +
                $"{map.IslandCount} islands (largest {largest / (double)(map.Width * map.Height):P1} of map, home {home} tiles)  ·  " +
                $"{initialCount} starting crystals ({world.Nodes.Take(initialCount).Sum(n => n.Initial):0} Flux)  ·  " +
                $"+{spawned.Count} spawned by {minute}:{second:00} (~{spawned.Count * B.Economy.NodeAmount:0} Flux)  ·  " +
                $"{sw.ElapsedMilliseconds} ms";
            var a = MapAnalysis.Analyze(world.Layout, Data);
            var notes = new List<string>
            {
                a.UnreachableIslands == 0
                    ? "all islands reachable by Relays"
                    : $"{a.UnreachableIslands} island(s) out of Relay reach",
                $"home fits ~{a.HomePieces3} 3×3 pieces",
            };
            if (a.NoBeaconIslands > 0) notes.Add($"{a.NoBeaconIslands} too small for a Beacon");
            if (a.TinyIslands > 0) notes.Add($"{a.TinyIslands} too small for any 3×3");
            var unreachable = a.UnreachableIslands;
            // A mirrored map gives every seat the same layout, so one analysis stands for all;
            // otherwise every Core spot is analysed separately.
            if (!M.Symmetric)
            {
                // Without mirroring the seats can differ, so analyse each one.
                var perSeat = Enumerable.Range(0, world.Layout.CoreSpots.Count)
                    .Select(s => MapAnalysis.Analyze(world.Layout, Data, s)).ToList();
                // The worst seat sets both the summary note and the warning colour.
                unreachable = perSeat.Max(x => x.UnreachableIslands);
                notes[0] = unreachable == 0 ? "all islands reachable by Relays"
                    : "out of Relay reach: " + string.Join(" / ", perSeat.Select(x => x.UnreachableIslands));
                notes[1] = "home pieces: " + string.Join(" / ", perSeat.Select(x => x.HomePieces3));
                notes.Add(FairnessNote(world, initialCount));
            }
            _stats.Text += "\n" + string.Join("  ·  ", notes);
            // Turns the stats red when any island is out of Relay reach, and clears the override
            // otherwise.
            if (unreachable > 0)
                _stats.AddThemeColorOverride("font_color", Palette.Fire);
            else
                _stats.RemoveThemeColorOverride("font_color");
            // A successful run clears any earlier error on the status line.
            _status.Text = "";
        }
        catch (Exception ex)
        {
            _status.Text = "Generation failed: " + ex.Message;
            _status.AddThemeColorOverride("font_color", Palette.Invalid);
        }
    }

    /// Paints the generated map into the preview, one pixel per tile, as the legend under it reads.
    private void DrawPreview(World world, int initialCount)
    {
        var map = world.Map;
        var img = Image.CreateEmpty(map.Width, map.Height, false, Image.Format.Rgba8);
        // Clips to the map, so footprints over the edge draw only their inside part.
        void Square(int x0, int y0, int size, Color c)
        {
            for (var y = y0; y < y0 + size; y++)
                for (var x = x0; x < x0 + size; x++)
                    if (map.InBounds(x, y)) img.SetPixel(x, y, c);
        }
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
            {
                // Four grey shades cycle with the island id, so neighbouring islands read apart.
                var island = map.Island(x, y);
                // Water has a negative id; land lightens by 0, 0.12, 0.24 or 0.36 according to
                // island id modulo 4.
                img.SetPixel(x, y, island < 0 ? Palette.Water1 : Palette.MetalMid.Lightened(0.12f * (island % 4)));
            }
        for (var i = 0; i < world.Nodes.Count; i++)
        {
            var n = world.Nodes[i];
            if (n.Removed) continue;
            // Indices below initialCount are starting crystals, coloured by tier; later ones are
            // spawns in amber; removed nodes are skipped.
            Square(n.X, n.Y, n.Size, i < initialCount ? Palette.Crystal(Palette.CrystalTier(n, world.Data)) : new Color("ffb347"));
        }
        foreach (var p in world.Players)
            if (world.GetStructure(p.CoreId) is { } core) Square(core.X, core.Y, core.Size, Palette.Player(p.ColorIndex));
        _preview.Texture = ImageTexture.CreateFromImage(img);
    }

    /// Unmirrored layouts: how this seed spreads land and starting crystals between the seats.
    private static string FairnessNote(World w, int initialNodes)
    {
        var map = w.Map;
        var cores = w.Players.Select(p => w.GetStructure(p.CoreId))
            .Where(c => c != null).Select(c => c.Center).ToList();
        // Index of the nearest Core.
        int NearestCore(V2 p) => Enumerable.Range(0, cores.Count).MinBy(i => V2.Distance(cores[i], p));
        // Math.Max(1, ...) avoids dividing by zero with no land; [300, 100] reads "75% / 25%".
        string Share(int[] v) => string.Join(" / ", v.Select(c => $"{100.0 * c / Math.Max(1, v.Sum()):0}%"));
        var land = new int[cores.Count];
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
                if (map.IsLand(x, y)) land[NearestCore(new V2(x + 0.5, y + 0.5))]++;
        var nodes = new int[cores.Count];
        // Starting crystals are reported as raw counts per seat rather than percentages.
        foreach (var n in w.Nodes.Take(initialNodes)) nodes[NearestCore(n.Center)]++;
        return $"land nearer each Core {Share(land)}  ·  starting crystals {string.Join(" / ", nodes)}";
    }

    // ---- save / revert ------------------------------------------------------
    private void Save()
    {
        // Turns the data directory path into an OS path that System.IO can open.
        var path = ProjectSettings.GlobalizePath(DataLoader.Dir + "/balance.json");
        try
        {
            var text = File.ReadAllText(path);
            var skipped = new List<string>();
            // Lab-only rows have an empty key and are never written.
            foreach (var p in _rows.Where(r => r.Key != ""))
                if (!BalanceFile.SetNumber(ref text, p.Key, p.Get())) skipped.Add(p.Key);
            if (!BalanceFile.SetBool(ref text, "symmetric", M.Symmetric)) skipped.Add("symmetric");
            // Amounts go in as a whole array; there must be one per crystal, or none.
            var amounts = B.Economy.StartingNodeAmounts;
            // The edits so far are only in memory, so returning here leaves the file unchanged: 3
            // amounts for 4 crystals is refused, 0 or 4 amounts is accepted.
            if (amounts.Count > 0 && amounts.Count != M.NodesPerPlayer)
            {
                _status.Text = $"Not saved: {amounts.Count} starting amounts for {M.NodesPerPlayer} crystals per player (one each, or none).";
                _status.AddThemeColorOverride("font_color", Palette.Invalid);
                return;
            }
            if (!BalanceFile.SetNumbers(ref text, "startingNodeAmounts", amounts))
                skipped.Add("startingNodeAmounts");
            // Writes the whole edited text back over the file.
            File.WriteAllText(path, text);
            _status.Text = skipped.Count == 0
                ? $"Saved to data/balance.json ({DateTime.Now:HH:mm:ss})."
                : "Saved, but these keys weren't found in balance.json: " + string.Join(", ", skipped);
            // The status is green only when every key was found and written.
            _status.AddThemeColorOverride("font_color", skipped.Count == 0 ? Palette.Valid : Palette.Invalid);
        }
        catch (Exception ex)
        {
            _status.Text = "Save failed: " + ex.Message;
            _status.AddThemeColorOverride("font_color", Palette.Invalid);
        }
    }

    private void Revert()
    {
        // A failed reload leaves the current in-memory values and the controls as they are.
        if (_reloadData() == null)
        {
            _status.Text = "Couldn't reload balance.json; keeping the current values.";
            _status.AddThemeColorOverride("font_color", Palette.Invalid);
            return;
        }
        // Rebuilds without firing Toggled, then recreates the rows because the sliders still hold
        // the values from before the reload.
        _mirrorCheck.SetPressedNoSignal(M.Symmetric);
        RebuildParams();
        Regenerate();
        _status.Text = "Reverted to the values in data/balance.json.";
        _status.AddThemeColorOverride("font_color", Palette.TextDim);
    }
}
