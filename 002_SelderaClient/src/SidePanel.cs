/*
 * Builds and drives the right-hand dock of the match screen. The dock holds a header with the
 * local player, Flux and pulse progress, then a build palette that scrolls, then a lower panel,
 * then the minimap. The lower panel shows either technology management or an inspector for the
 * selected structure. Init must run first: Build creates every control that the StateChanged
 * handler and _Process touch, and OnMatchStarted later resets cached state and initializes the
 * minimap. Each frame _Process rewrites the header and compares string signatures of the player's
 * tech and selection with cached copies, rebuilding the palette or lower panel only when they
 * differ. Player choices leave as commands through the session's Send, after a confirmation dialog
 * or unit picker where one is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

/// <summary>
/// The right dock. Player switcher and flux at the top, the build palette in the
/// middle, a management panel below it for element choices and slot swaps, and
/// the minimap at the bottom. Clicking a building swaps the management panel for
/// a full inspector.
/// </summary>
public partial class SidePanel : PanelContainer
{
    /// <summary>
    /// These minimum heights size the bottom panel and minimap and are also subtracted in
    /// FitPalette, so a change here must keep both uses in step.
    /// </summary>
    const float TechMinHeight = 112f;
    const float MinimapMinHeight = 130f;
    /// <summary>
    /// Gap between the root's four children; FitPalette subtracts it three times, once for each gap
    /// between header, palette, bottom panel and minimap.
    /// </summary>
    const int RootSeparation = 8;

    GameSession _session = null!;
    PlayerController _pc = null!;
    CameraRig _rig = null!;
    Button _switchPlayer = null!;
    VBoxContainer _root = null!;
    VBoxContainer _header = null!;
    ScrollContainer _paletteScroll = null!;

    ColorRect _playerSwatch = null!;
    Label _playerLabel = null!;
    Label _flux = null!;
    Label _income = null!;
    ProgressBar _pulse = null!;
    VBoxContainer _paletteBox = null!;
    /// <summary>
    /// Cached PaletteSignature. A computed signature always contains separators and is never empty,
    /// so resetting this to "" forces a rebuild on the next frame.
    /// </summary>
    string _paletteSig = "";
    /// <summary>
    /// One entry per UnitSlot built, holding its unit id, button and cost label, so
    /// RefreshPaletteStates can restyle buttons every frame without a rebuild; RebuildPalette
    /// clears it before building again.
    /// </summary>
    readonly List<(string id, Button btn, Label cost)> _unitButtons = new();

    VBoxContainer _techBox = null!;
    PanelContainer _techPanel = null!;
    ScrollContainer _techScroll = null!;
    /// <summary>
    /// Optional control placed in the bottom panel beside the tech scroll; ShowMissionHelp shows
    /// one of the two at a time.
    /// </summary>
    Control? _missionHelp;
    /// <summary>
    /// Cached TechSignature; reset to "" to force RebuildTech on the next frame.
    /// </summary>
    string _techSig = "";
    /// <summary>
    /// Set by BuildInspector and cleared by RebuildTech, so it is non-null only while an inspector
    /// is showing.
    /// </summary>
    Action? _inspectorRefresh;

    public Minimap Minimap { get; private set; } = null!;

    ConfirmationDialog _confirm = null!;
    /// <summary>
    /// Action the confirmation dialog runs on OK; each Confirm call replaces it.
    /// </summary>
    Action? _confirmAction;
    UnitPicker _picker = null!;

    /// <summary>
    /// Must be called once before the node processes; until then _session is null and _Process
    /// returns early.
    /// </summary>
    public void Init(GameSession session, PlayerController pc, CameraRig rig)
    {
        _session = session;
        _pc = pc;
        _rig = rig;
        Build();
        // Any controller state change clears both signatures, so the next _Process rebuilds the
        // palette and the bottom panel.
        _pc.StateChanged += () =>
        {
            _paletteSig = "";
            _techSig = "";
            // A structure selection hides mission help so that the inspector in the tech scroll
            // can be seen.
            if (_pc.SelectedId != 0)
            {
                ShowMissionHelp(false);
            }
        };
    }

    void Build()
    {
        _root = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        var root = _root;
        root.AddThemeConstantOverride("separation", RootSeparation);
        AddChild(root);

        // Header: player + flux, anchored to the top so it never reorders.
        var header = _header = new VBoxContainer();
        header.AddThemeConstantOverride("separation", 2);

        var playerRow = new HBoxContainer();
        _playerSwatch = new ColorRect { CustomMinimumSize = new Vector2(14, 14), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
        playerRow.AddChild(_playerSwatch);
        _playerLabel = Ui.Label("", 13, Palette.TextDim);
        _playerLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        playerRow.AddChild(_playerLabel);
        _switchPlayer = Ui.Button("Switch (Tab)", () => _pc.SwitchPlayer(), 11);
        playerRow.AddChild(_switchPlayer);
        header.AddChild(playerRow);

        var fluxRow = new HBoxContainer();
        _flux = Ui.Label("", 26, Palette.Flux);
        fluxRow.AddChild(_flux);
        _income = Ui.Label("", 13, Palette.TextDim);
        _income.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _income.HorizontalAlignment = HorizontalAlignment.Right;
        _income.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        fluxRow.AddChild(_income);
        header.AddChild(fluxRow);

        _pulse = new ProgressBar { CustomMinimumSize = new Vector2(0, 4), ShowPercentage = false, MaxValue = 1, MouseFilter = MouseFilterEnum.Ignore };
        header.AddChild(_pulse);

        root.AddChild(header);

        // Palette: grows with its buttons; the bottom panel claims whatever is left.
        var paletteScroll = _paletteScroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.Fill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _paletteBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        paletteScroll.AddChild(_paletteBox);
        root.AddChild(paletteScroll);

        // Bottom panel: grows when there's room, and scrolls its own content
        // if a choice layout needs more space later.
        _techPanel = new PanelContainer
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1.0f,
            CustomMinimumSize = new Vector2(0, TechMinHeight),
        };
        _techPanel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg2, new Color("2c3540"), 5, 1, 8));
        var techScroll = _techScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _techBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        techScroll.AddChild(_techBox);
        _techPanel.AddChild(techScroll);
        root.AddChild(_techPanel);

        // Minimap gets the room left after the panel takes its share.
        Minimap = new Minimap
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1.3f,
            CustomMinimumSize = new Vector2(0, MinimapMinHeight),
        };
        root.AddChild(Minimap);

        _confirm = new ConfirmationDialog { Title = "Confirm" };
        _confirm.OkButtonText = "Confirm";
        _confirm.DialogAutowrap = true;
        _confirm.MinSize = new Vector2I(380, 120);
        // The pending action runs once and is then dropped, so a stale action cannot run again on
        // a later confirmation.
        _confirm.Confirmed += () =>
        {
            _confirmAction?.Invoke();
            _confirmAction = null;
        };
        AddChild(_confirm);

        _picker = new UnitPicker();
        AddChild(_picker);
    }

    /// <summary>
    /// Clears both signatures so the first frame of the match rebuilds the palette and bottom
    /// panel, and hides mission help until something shows it.
    /// </summary>
    public void OnMatchStarted()
    {
        ShowMissionHelp(false);
        _paletteSig = "";
        _techSig = "";
        Minimap.Init(_session, _pc, _rig);
    }

    /// <summary>
    /// The help control shares the bottom panel with the tech scroll and starts hidden;
    /// ShowMissionHelp switches between them.
    /// </summary>
    public void AttachMissionHelp(Control help)
    {
        _missionHelp = help;
        _techPanel.AddChild(help);
        help.Visible = false;
    }

    /// <summary>
    /// No-op until AttachMissionHelp has run. Otherwise exactly one of the help and the tech scroll
    /// is visible.
    /// </summary>
    public void ShowMissionHelp(bool show)
    {
        if (_missionHelp == null)
        {
            return;
        }
        _missionHelp.Visible = show;
        _techScroll.Visible = !show;
    }

    /// <summary>
    /// Only one confirmation can be pending; a second call before the player answers replaces the
    /// first action.
    /// </summary>
    void Confirm(string title, string text, Action onOk)
    {
        _confirm.Title = title;
        _confirm.DialogText = text;
        _confirmAction = onOk;
        _confirm.PopupCentered();
    }

    /// <summary>
    /// Order matters here: the palette is rebuilt before RefreshPaletteStates so new buttons get
    /// their styling in the same frame, and FitPalette runs last, after any content change.
    /// </summary>
    public override void _Process(double delta)
    {
        // Also covers Init not having run yet, when _session is still null.
        if (_session?.HasMatch != true)
        {
            return;
        }
        var world = _session.World;
        var me = _session.LocalPlayer;
        var ecfg = world.Data.Balance.Economy;

        _playerSwatch.Color = Palette.Player(me.ColorIndex);
        _playerLabel.Text = (_session.Spectating ? "Watching " : "") + me.Name + (me.Eliminated ? "  (eliminated)" : "");
        // Switching seats is offered only in a local session outside a scenario.
        _switchPlayer.Visible = !_session.IsNetworked && _session.Scenario == null;

        // Floor keeps a fractional balance from showing more Flux than is held; for example, 149.7
        // displays as 149.
        _flux.Text = $"◆ {Math.Floor(me.Flux)}";
        _income.Text = $"+{me.LastPulseIncome:0} / pulse   next {world.PulseTimer:0.0}s";
        // Fraction of the current pulse that has elapsed. With PulseSeconds 10 and a timer of 2.5,
        // the bar reads 1 - 0.25 = 0.75.
        _pulse.Value = 1 - world.PulseTimer / ecfg.PulseSeconds;

        // The signature covers the tech layout but not Flux, so spending or earning never rebuilds
        // the palette; affordability is handled per frame below.
        var paletteSig = PaletteSignature();
        if (paletteSig != _paletteSig)
        {
            _paletteSig = paletteSig;
            RebuildPalette();
        }
        RefreshPaletteStates();

        var techSig = TechSignature();
        if (techSig != _techSig)
        {
            _techSig = techSig;
            RebuildTech();
        }
        // Refreshes the live values of the inspector, if one is open.
        _inspectorRefresh?.Invoke();
        FitPalette();
    }

    void FitPalette()
    {
        // The palette shows its full contents up to the space left after the
        // header, the minimum layout reserved for the bottom panel, and the
        // minimap. Past that it scrolls.
        var wanted = _paletteBox.GetCombinedMinimumSize().Y;
        // Example: root 800, header 60 gives 800 - 60 - 112 - 130 - 24 = 474 available. Content
        // wanting 300 gets 300; content wanting 600 gets 474 and scrolls.
        var available = _root.Size.Y - _header.Size.Y - TechMinHeight - MinimapMinHeight - RootSeparation * 3;
        // The 120 floor keeps the palette usable when the dock is too short, even if the panels
        // below then get pushed.
        var height = Mathf.Max(120f, Mathf.Min(wanted, available));
        // Setting the minimum size only on a real change avoids a layout pass every frame.
        if (!Mathf.IsEqualApprox(_paletteScroll.CustomMinimumSize.Y, height))
        {
            _paletteScroll.CustomMinimumSize = new Vector2(0, height);
        }
    }

    /// <summary>
    /// Joins scenario revision, local player id, whether the second element is open, workshop
    /// slots, and each element's third-slot flag and slot ids. Any change in these triggers
    /// RebuildPalette. string.Join writes an empty slot as an empty entry, so filling a slot also
    /// changes the string.
    /// </summary>
    string PaletteSignature()
    {
        var me = _session.LocalPlayer;
        return $"{_session.Scenario?.Revision}|{_session.LocalPlayerId}|{TechRules.SecondElementOpen(_session.World)}|{string.Join(",", me.Tech.CommonSlots)}|" +
               string.Join(";", me.Tech.Elements.Select(e => $"{e.Element}:{e.ThirdUnlocked}:{string.Join(",", e.Slots)}"));
    }

    /// <summary>
    /// Includes the selected structure id, so selecting or deselecting swaps between inspector and
    /// management, plus each element with its third-slot flag.
    /// </summary>
    string TechSignature()
    {
        var me = _session.LocalPlayer;
        return $"{_session.LocalPlayerId}|{_pc.SelectedId}|{TechRules.SecondElementOpen(_session.World)}|"
             + string.Join(";", me.Tech.Elements.Select(e => $"{e.Element}:{e.ThirdUnlocked}"));
    }

    /// <summary>
    /// Runs every frame over the registered unit buttons. Unaffordable units are drawn at 55% alpha
    /// with the cost in the invalid colour, and the unit being placed gets a thicker border in the
    /// team colour.
    /// </summary>
    void RefreshPaletteStates()
    {
        var me = _session.LocalPlayer;
        foreach (var (id, btn, cost) in _unitButtons)
        {
            var def = _session.Data.Units[id];
            var affordable = me.Flux >= _session.Data.CostOf(def);
            var placing = _pc.CurrentMode == PlayerController.Mode.Placing && _pc.PlacingUnitId == id;
            btn.Modulate = affordable ? Colors.White : new Color(1, 1, 1, 0.55f);
            cost.AddThemeColorOverride("font_color", affordable ? Palette.Flux : Palette.Invalid);
            btn.AddThemeStyleboxOverride("normal",
                placing
                    ? Ui.Box(new Color("23384a"), Palette.Player(me.ColorIndex), 4, 2, 6)
                    : Ui.Box(new Color("222a32"), new Color("36414c"), 4, 1, 6));
        }
    }

    /// <summary>
    /// Three layouts: a scenario's fixed unit list, open slots listing every slotted unit, or a
    /// fixed slot grid with swap and unlock buttons. The last two are followed by the
    /// second-element hint when it applies.
    /// </summary>
    void RebuildPalette()
    {
        Ui.Clear(_paletteBox);
        _unitButtons.Clear();
        var data = _session.Data;
        var me = _session.LocalPlayer;
        var tcfg = data.Balance.Tech;
        var team = Palette.Player(me.ColorIndex);
        var policy = _session.World.ScenarioPolicy;
        // A scenario override for this player shows only its allowed units, grouped by category
        // with empty categories skipped, and returns before the normal sections and the
        // second-element hint.
        if (policy != null && policy.OverrideUnits && policy.Player == me.Id)
        {
            foreach (var category in new[] { UnitCategory.Infrastructure, UnitCategory.Common, UnitCategory.Elemental })
            {
                var units = data.UnitList.Where(u => u.Category == category && policy.AllowedUnits.Contains(u.Id)).ToList();
                if (units.Count == 0)
                {
                    continue;
                }
                _paletteBox.AddChild(Ui.Header(category == UnitCategory.Infrastructure ? "Infrastructure" : category == UnitCategory.Common ? "Workshop" : "Mission units"));
                var mission = Grid();
                foreach (var def in units)
                {
                    mission.AddChild(UnitSlot(def, team));
                }
                _paletteBox.AddChild(mission);
            }
            return;
        }
        // Locked units come from the scenario policy only when it targets this player; otherwise
        // an empty set makes every Contains check below false.
        var locked = _session.World.ScenarioPolicy is { } lockedPolicy && lockedPolicy.Player == me.Id ? lockedPolicy.LockedUnits : (IReadOnlySet<string>)new HashSet<string>();

        _paletteBox.AddChild(Ui.Header("Infrastructure"));
        var grid = Grid();
        // Relays are left out here and added below, one per element the player has.
        foreach (var def in data.UnitList.Where(u => u.Category == UnitCategory.Infrastructure && u.Role != InfraRole.Relay))
        {
            grid.AddChild(UnitSlot(def, team));
        }
        // Relays are the only way to change element influence, so they're
        // always buildable for the elements a player knows.
        foreach (var et in me.Tech.Elements)
        {
            var relay = data.RelayFor(et.Element);
            if (relay != null)
            {
                grid.AddChild(UnitSlot(relay, team));
            }
        }
        _paletteBox.AddChild(grid);

        if (OpenSlots(tcfg))
        {
            _paletteBox.AddChild(Ui.Header("Workshop"));
            var open = Grid();
            // GameSettings.Order fixes the display order; the filter keeps only units in the
            // player's workshop slots that are not locked.
            foreach (var id in GameSettings.Order(data, "common").Where(id => me.Tech.CommonSlots.Contains(id) && !locked.Contains(id)))
            {
                open.AddChild(UnitSlot(data.Units[id], team));
            }
            _paletteBox.AddChild(open);

            foreach (var et in me.Tech.Elements)
            {
                _paletteBox.AddChild(Ui.Header($"{et.Element}", Palette.ElementColor(et.Element)));
                var openElement = Grid();
                foreach (var id in GameSettings.Order(data, GameData.UnitSetKey(et.Element)).Where(id => et.Slots.Contains(id) && !locked.Contains(id)))
                {
                    openElement.AddChild(UnitSlot(data.Units[id], team));
                }
                _paletteBox.AddChild(openElement);
            }
        }
        else
        {
            _paletteBox.AddChild(Ui.Header("Workshop"));
            var slots = Grid();
            // Assumes CommonSlots holds at least tcfg.CommonSlots entries; a null entry is an
            // empty slot.
            for (int i = 0; i < tcfg.CommonSlots; i++)
            {
                // The for-loop variable is shared across iterations, so each closure needs its own
                // copy of the slot index.
                int slot = i;
                var id = me.Tech.CommonSlots[i];
                if (id == null)
                {
                    slots.AddChild(EmptySlot("Empty slot", "Choose a unit", () => PickCommon(slot)));
                }
                else
                {
                    slots.AddChild(UnitSlot(data.Units[id], team, () => PickCommon(slot)));
                }
            }
            _paletteBox.AddChild(slots);

            foreach (var et in me.Tech.Elements)
            {
                var col = Palette.ElementColor(et.Element);
                // Slots at or past the used count show as locked unlock buttons. For example, with
                // ElementMaxSlots 3 and 2 used, slots 0 and 1 are normal and slot 2 offers the
                // unlock.
                var used = et.SlotCount(tcfg);
                _paletteBox.AddChild(Ui.Header($"{et.Element}  ·  {used}/{tcfg.ElementMaxSlots} slots", col));
                var egrid = Grid();
                for (int i = 0; i < tcfg.ElementMaxSlots; i++)
                {
                    int slot = i;
                    var element = et.Element;
                    if (i >= used)
                    {
                        double unlockCost = data.Flux(tcfg.ThirdSlotCost);
                        egrid.AddChild(SpecialSlot(UnitIcon.Glyph.Locked, Palette.TextDim, "Locked", $"Unlock: {unlockCost:0}", () => AskUnlock(element)));
                        continue;
                    }
                    var id = et.Slots[i];
                    if (id == null)
                    {
                        egrid.AddChild(EmptySlot("Empty slot", $"Choose {element} unit", () => PickElementUnit(element, slot)));
                    }
                    else
                    {
                        egrid.AddChild(UnitSlot(data.Units[id], team, () => PickElementUnit(element, slot)));
                    }
                }
                _paletteBox.AddChild(egrid);
            }
        }

        // The cap is the smaller of the config maximum and the scenario seat's limit, if one is
        // set.
        var elementCount = me.Tech.Elements.Count;
        var cap = Math.Min(tcfg.MaxElements, _session.World.ScenarioPolicy?.SeatOf(me.Id)?.MaxElements ?? tcfg.MaxElements);
        // The hint appears only when the player has at least one element, is below the cap, has
        // used every element currently allowed, and the second element has yet to open.
        if (elementCount > 0 && elementCount < cap &&
            elementCount >= TechRules.ElementsAllowed(_session.World, me) &&
            TechRules.SecondElementOpens(_session.World))
        {
            _paletteBox.AddChild(Ui.Header("Second element"));
            var second = Grid();
            second.AddChild(SpecialSlot(UnitIcon.Glyph.Locked, Palette.TextDim, "Second element", "Opens at " + TechRules.OpeningClock(_session.World), () =>
            {
                // Clearing the selection and the tech signature makes the bottom panel rebuild
                // into the management view, where the opening time is explained.
                _pc.ClearSelection();
                _techSig = "";
            }));
            _paletteBox.AddChild(second);
        }
    }

    /// <summary>
    /// Chooses between the open-list layout and the slot-grid layout, both in the palette and in
    /// the management panel.
    /// </summary>
    static bool OpenSlots(TechConfig tcfg)
    {
        return tcfg.AutoFillSlots && !tcfg.HasThirdSlotUnlock;
    }

    static GridContainer Grid()
    {
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        return grid;
    }

    /// <summary>
    /// Pressing the button starts placement of the unit. The slot is registered for per-frame
    /// affordability styling, and it gets a swap button only when onChange is given.
    /// </summary>
    Control UnitSlot(UnitDef def, Color team, Action? onChange = null)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 2);

        var cost = Ui.Label($"◆ {_session.Data.CostOf(def):0}", 11, Palette.Flux);
        var btn = SlotButton(def.Name, cost, out var icon);
        icon.SetUnit(def, team);
        btn.TooltipText = $"{def.Name}\n{def.Purpose}\nRequires: {InfluenceReport.Describe(def.Requires)}";
        btn.Pressed += () => _pc.BeginPlacement(def.Id);
        row.AddChild(btn);
        _unitButtons.Add((def.Id, btn, cost));

        if (onChange != null)
        {
            var swap = Ui.Button("⇄", onChange, 13);
            swap.TooltipText = "Change this slot";
            swap.CustomMinimumSize = new Vector2(26, 0);
            row.AddChild(swap);
        }
        return row;
    }

    Control EmptySlot(string title, string sub, Action onPress)
    {
        return SpecialSlot(UnitIcon.Glyph.Empty, Palette.TextDim, title, sub, onPress);
    }

    /// <summary>
    /// Special slots are not registered in _unitButtons, so they keep this fixed darker style and
    /// are never restyled per frame.
    /// </summary>
    Control SpecialSlot(UnitIcon.Glyph glyph, Color color, string title, string sub, Action onPress)
    {
        var subLabel = Ui.Label(sub, 11, Palette.TextDim);
        var btn = SlotButton(title, subLabel, out var icon);
        icon.SetGlyph(glyph, color);
        btn.Pressed += onPress;
        btn.AddThemeStyleboxOverride("normal", Ui.Box(new Color("181e24"), new Color("3a4550"), 4, 1, 6));
        return btn;
    }

    /// <summary>
    /// The content ignores the mouse so clicks pass through to the button. The icon comes back
    /// through out so the caller can set it to a unit or a glyph.
    /// </summary>
    static Button SlotButton(string title, Label sub, out UnitIcon icon)
    {
        var button = new Button { CustomMinimumSize = new Vector2(0, 44), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, FocusMode = Control.FocusModeEnum.None, ClipContents = true };
        var content = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Anchored over the full button, then inset a few pixels on each side.
        content.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        content.OffsetLeft = 5; content.OffsetTop = 4; content.OffsetBottom = -4; content.OffsetRight = -4;
        icon = new UnitIcon(34) { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        content.AddChild(icon);
        var labels = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        labels.AddThemeConstantOverride("separation", 0);
        var titleLabel = Ui.Label(title, 13);
        titleLabel.ClipText = true;
        labels.AddChild(titleLabel);
        labels.AddChild(sub);
        content.AddChild(labels);
        button.AddChild(content);
        return button;
    }

    /// <summary>
    /// Refilling an empty slot is free; a filled slot costs the workshop swap fee. Units already in
    /// any workshop slot get a reason string from the filter, the rest get null. The pick goes out
    /// as a command, and the palette follows once the slot change alters the signature.
    /// </summary>
    void PickCommon(int slot)
    {
        var data = _session.Data;
        var me = _session.LocalPlayer;
        var current = me.Tech.CommonSlots[slot];
        var cost = current == null ? 0 : data.Flux(data.Balance.Tech.CommonSlotSwapCost);
        _picker.Show(
            current == null ? $"Workshop slot {slot + 1}" : "Replace " + data.Units[current].Name,
            cost > 0 ? $"Changing a filled slot costs {cost:0} Flux." : "Filling an empty slot is free.",
            data.CommonCombatUnits.ToList(),
            id => me.Tech.CommonSlots.Contains(id) ? "Already in a slot" : null,
            Palette.Player(me.ColorIndex), data,
            id => _session.Send(new SetCommonSlotCommand(_session.LocalPlayerId, slot, id)));
    }

    /// <summary>
    /// Returns without a picker if the player lacks the element. Otherwise it works like
    /// PickCommon, with the element swap fee and the element's unit list.
    /// </summary>
    void PickElementUnit(Element element, int slot)
    {
        var data = _session.Data;
        var me = _session.LocalPlayer;
        var et = me.Tech.Get(element);
        if (et == null)
        {
            return;
        }
        var current = et.Slots[slot];
        var cost = current == null ? 0 : data.Flux(data.Balance.Tech.ElementSlotSwapCost);
        _picker.Show(
            current == null ? $"{element} slot {slot + 1}" : "Replace " + data.Units[current].Name,
            cost > 0 ? $"Changing a filled slot costs {cost:0} Flux." : "Filling an empty slot is free. Influence requirements still apply.",
            data.ElementUnits(element).ToList(),
            id => et.Slots.Contains(id) ? "Already in a slot" : null,
            Palette.Player(me.ColorIndex), data,
            id => _session.Send(new SetElementSlotCommand(_session.LocalPlayerId, element, slot, id)));
    }

    /// <summary>
    /// A refused quote is reported through Notice with its reason. An allowed one goes through the
    /// confirmation dialog before the unlock command is sent.
    /// </summary>
    void AskUnlock(Element element)
    {
        var quote = TechRules.QuoteUnlockThirdSlot(_session.World, _session.LocalPlayer, element);
        if (!quote.Allowed)
        {
            Toast(quote.Reason);
            return;
        }
        Confirm($"Unlock third {element} slot",
            $"Spend {quote.Cost:0} Flux to open a third {element} combat slot?\nYou can then pick any {element} unit for it.",
            () => _session.Send(new UnlockThirdSlotCommand(_session.LocalPlayerId, element)));
    }

    /// <summary>
    /// Raised with short messages for the player; with no subscriber the message is simply dropped.
    /// </summary>
    public event Action<string>? Notice;

    void Toast(string msg) => Notice?.Invoke(msg);

    // ---------------------------------------------------------------- tech

    void RebuildTech()
    {
        // The old inspector closure is dropped with its controls, so it cannot keep writing to
        // removed labels.
        Ui.Clear(_techBox);
        _inspectorRefresh = null;
        // An id that no longer resolves to a structure falls back to the management view.
        Structure? selected = _pc.SelectedId != 0 ? _session.World.GetStructure(_pc.SelectedId) : null;
        if (selected != null)
        {
            BuildInspector(selected);
        }
        else
        {
            BuildTechManagement();
        }
    }

    void BuildTechManagement()
    {
        // Scenarios that disable technology get static text in place of element controls.
        if (_session.Scenario?.Definition is { AllowTechnology: false })
        {
            _techBox.AddChild(Ui.Header("Mission loadout"));
            var fixedLoadout = Ui.Label("Technology is provided for this mission. Select any structure to inspect its influence, weapons and target.", 13, Palette.TextDim);
            fixedLoadout.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _techBox.AddChild(fixedLoadout);
            return;
        }
        var data = _session.Data;
        var world = _session.World;
        var me = _session.LocalPlayer;
        var tcfg = data.Balance.Tech;
        _techBox.AddChild(Ui.Header("Technology"));

        foreach (var et in me.Tech.Elements)
        {
            var element = et.Element;
            var row = new HBoxContainer();
            var glyph = new UnitIcon(20);
            glyph.SetElement(element);
            row.AddChild(glyph);
            var name = Ui.Label($"{element}", 14, Palette.ElementColor(element));
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(name);
            if (!OpenSlots(tcfg))
            {
                row.AddChild(Ui.Label($"{et.SlotCount(tcfg)}/{tcfg.ElementMaxSlots}", 12, Palette.TextDim));
            }
            if (!et.ThirdUnlocked && tcfg.HasThirdSlotUnlock)
            {
                row.AddChild(Ui.Button($"Unlock 3rd · {data.Flux(tcfg.ThirdSlotCost):0}", () => AskUnlock(element), 11));
            }
            _techBox.AddChild(row);
        }

        var have = me.Tech.Elements.Count;
        // Choosing an element is offered while the player has fewer than allowed. The first choice
        // is sent at once; a later one goes through confirmation, since the text warns that
        // elements are permanent.
        if (have < TechRules.ElementsAllowed(world, me))
        {
            bool first = have == 0;
            _techBox.AddChild(Ui.Label(first ? "Choose an element (free):" : "Choose a second element (free):", 12, Palette.TextDim, true));
            _techBox.AddChild(ElementChoices(me, e =>
            {
                if (first)
                {
                    _session.Send(new ChooseElementCommand(_session.LocalPlayerId, e));
                }
                else
                {
                    Confirm($"Add {e}",
                        $"Activate {e} technology?\nYou get {(OpenSlots(tcfg) ? $"every {e} unit" : $"{tcfg.ElementBaseSlots} {e} combat slots")} and the {e} Relay.\n\n" +
                        "Elements can't be changed once chosen.",
                        () => _session.Send(new ChooseElementCommand(_session.LocalPlayerId, e)));
                }
            }));
        }
        else if (have < tcfg.MaxElements)
        {
            // A seat limit in the scenario policy suppresses the opening-time message once the
            // player has reached it.
            var reached = world.ScenarioPolicy?.SeatOf(me.Id)?.MaxElements is { } seatLimit && have >= seatLimit;
            if (!reached && TechRules.SecondElementOpens(world))
            {
                _techBox.AddChild(Ui.Label("A second element opens for everyone at " + TechRules.OpeningClock(world) + " (free).", 12, Palette.TextDim, true));
            }
        }

        // Swap costs only matter in the slot-grid layout, so the open layout leaves them out.
        if (!OpenSlots(tcfg))
        {
            _techBox.AddChild(Ui.Label($"Swaps: workshop {data.Flux(tcfg.CommonSlotSwapCost):0} · element slot {data.Flux(tcfg.ElementSlotSwapCost):0}", 11, Palette.TextDim, true));
        }
    }

    /// <summary>
    /// One button per element the player does not yet have, in enum order, laid out in two columns.
    /// </summary>
    Control ElementChoices(Player me, Action<Element> onPick)
    {
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        foreach (var e in Enum.GetValues<Element>())
        {
            if (me.Tech.HasElement(e))
            {
                continue;
            }
            var element = e;
            var btn = Ui.Button("", () => onPick(element), 13);
            btn.CustomMinimumSize = new Vector2(0, 40);
            btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            var content = new HBoxContainer();
            content.Alignment = BoxContainer.AlignmentMode.Center;
            // Ignoring the mouse on the content lets clicks reach the button beneath.
            content.MouseFilter = MouseFilterEnum.Ignore;
            content.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            content.AddThemeConstantOverride("separation", 8);
            var left = new UnitIcon(22) { Background = false, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            left.SetElement(element);
            var right = new UnitIcon(22) { Background = false, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            right.SetElement(element);
            var label = Ui.Label(element.ToString().ToUpperInvariant(), 15, Palette.ElementColor(element));
            label.MouseFilter = MouseFilterEnum.Ignore;
            content.AddChild(left);
            content.AddChild(label);
            content.AddChild(right);
            btn.AddChild(content);
            grid.AddChild(btn);
        }
        return grid;
    }

    /// <summary>
    /// Static facts about the structure are built once here. Values that change each frame, such as
    /// HP, crystal, state and target, are written by the closure stored in _inspectorRefresh.
    /// </summary>
    void BuildInspector(Structure s)
    {
        var world = _session.World;
        var data = _session.Data;
        var def = s.Def;
        var owner = world.PlayerById(s.Owner);
        var team = Palette.Player(owner.ColorIndex);

        // Identity header
        var head = new HBoxContainer();
        var icon = new UnitIcon(34);
        icon.SetUnit(def, team);
        head.AddChild(icon);
        var titles = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        titles.AddThemeConstantOverride("separation", 0);
        titles.AddChild(Ui.Label(def.Name, 15));
        titles.AddChild(Ui.Label(owner.Name, 11, team));
        head.AddChild(titles);
        head.AddChild(Ui.Button("◂ Tech", () => _pc.ClearSelection(), 11));
        _techBox.AddChild(head);

        var hpBar = new ProgressBar { CustomMinimumSize = new Vector2(0, 8), ShowPercentage = false, MaxValue = 1, MouseFilter = MouseFilterEnum.Ignore };
        _techBox.AddChild(hpBar);

        var hp = Ui.Label("", 12);
        var state = Ui.Label("", 12, Palette.TextDim);
        Label? target = null;
        _techBox.AddChild(hp);

        ProgressBar? crystalBar = null;
        Label? crystal = null;
        // Only Nodejacks get the crystal bar and label; the closure checks crystal for null to
        // skip them for other roles.
        if (def.Role == InfraRole.Nodejack)
        {
            crystalBar = new ProgressBar { CustomMinimumSize = new Vector2(0, 8), ShowPercentage = false, MaxValue = 1, MouseFilter = MouseFilterEnum.Ignore };
            crystalBar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = Palette.Flux });
            crystal = Ui.Label("", 12, Palette.Flux);
            _techBox.AddChild(crystalBar);
            _techBox.AddChild(crystal);
        }
        _techBox.AddChild(state);

        var stats = new List<string>();
        if (def.Weapon is { } w)
        {
            target = Ui.Label("", 12, Palette.TextDim, true);
            string arc = w.Geometry switch
            {
                Geometry.Omni => "360°",
                Geometry.Arc => $"{w.ArcDegrees:0}° arc",
                Geometry.Line => "straight line",
                Geometry.Cross => "4 cardinal lines",
                Geometry.Fan => $"{w.FanAngles.Count}-line fan",
                _ => "",
            };
            // Shows a span when there is a minimum range, for example 2–6 tiles, otherwise the
            // single maximum.
            string range = w.MinRange > 0 ? $"{data.Tiles(w.MinRange):0}–{data.Tiles(w.Range):0}" : $"{data.Tiles(w.Range):0}";
            // Launcher DPS comes from the flyer definition; if the flyer cannot be found, the
            // direct-fire line is used instead.
            if (w.Mode == WeaponMode.Launcher && w.Flyer != null && data.Flyers.TryGetValue(w.Flyer, out var fly))
            {
                stats.Add($"Launches {fly.Name}s · {arc} · range {range} tiles · {data.DamagePerSecond(fly.Dps):0} DPS");
            }
            else
            {
                string dps = w.DpsMin > 0 ? $"{data.DamagePerSecond(w.DpsMin):0}–{data.DamagePerSecond(w.Dps):0}" : $"{data.DamagePerSecond(w.Dps):0}";
                stats.Add($"{arc} · range {range} tiles · {dps} DPS");
            }
            if (w.AntiAir)
            {
                var air = new List<string>();
                // Air-specific values are listed only where they differ from the ground values;
                // otherwise a plain note is shown.
                if (w.AirDps > 0 && w.AirDps != w.Dps)
                {
                    air.Add($"{data.DamagePerSecond(w.AirDps):0} DPS");
                }
                if (w.AirRange > 0 && w.AirRange != w.Range)
                {
                    air.Add($"range {data.Tiles(w.AirRange):0} tiles");
                }
                stats.Add(air.Count > 0 ? "Hits aerial units: " + string.Join(", ", air) + "." : "Can hit aerial units.");
            }
            if (!w.TargetLock)
            {
                stats.Add("Not target-locked.");
            }
            _techBox.AddChild(target);
        }
        if (def.InfluenceRange > 0)
        {
            // A category equal to the enum default is labelled universal; any other category shows
            // the unit's element.
            stats.Add($"Influence radius {data.Tiles(def.InfluenceRange):0} tiles ({(def.Category == default(UnitCategory) ? "universal" : def.Element.ToString())}).");
        }
        if (def.IsTower)
        {
            stats.Add("Tower: intercepts enemy shots.");
        }
        if (def.DirectionalShield)
        {
            stats.Add($"Immune on its {s.Facing} face (not from above).");
        }
        if (def.ImmuneToAerial)
        {
            stats.Add("Immune to aerial attacks.");
        }
        if (def.RegenPerSecond > 0)
        {
            stats.Add($"Regenerates {data.DamagePerSecond(def.RegenPerSecond):0} HP/s.");
        }
        if (def.Requires.Count > 0)
        {
            stats.Add("Requires " + InfluenceReport.Describe(def.Requires) + ".");
        }
        if (def.Weapon != null || def.IsTower)
        {
            stats.Add($"Facing {s.Facing}.");
        }
        if (!string.IsNullOrEmpty(def.Purpose))
        {
            stats.Add(def.Purpose);
        }
        foreach (var line in stats)
        {
            _techBox.AddChild(Ui.Label(line, 12, Palette.TextDim, true));
        }

        // The closure captures the id, not the structure, and looks it up again each frame; once
        // the structure is gone it stops updating and the last values stay on screen.
        int id = s.Id;
        _inspectorRefresh = () =>
        {
            var cur = world.GetStructure(id);
            if (cur == null)
            {
                return;
            }
            hpBar.Value = cur.Hp / cur.MaxHp;
            hp.Text = $"HP {Math.Ceiling(cur.Hp)} / {cur.MaxHp:0}";
            if (crystal != null)
            {
                var node = world.GetNode(cur.NodeId);
                if (node != null)
                {
                    crystalBar!.Value = node.Fraction;
                    var cfg = data.Balance.Economy;
                    var perPulse = cfg.NodejackYieldPerPulse;
                    // The small epsilon keeps float error from adding a pulse. For example, 30
                    // left at 10 per pulse gives 3, 25 left gives 3, and a yield of 0 shows 0.
                    int pulsesLeft = perPulse > 0 ? (int)Math.Ceiling(node.Amount / perPulse - 1e-9) : 0;
                    crystal.Text = $"Arcite Crystal ◆ {Math.Ceiling(node.Amount - 1e-9)} / {node.Initial:0}  ({pulsesLeft} pulse{(pulsesLeft == 1 ? "" : "s")} left)";
                }
            }
            state.Text = cur.State switch
            {
                StructureState.Constructing => $"Constructing… {cur.BuildProgress * 100:0}%  ({cur.BuildTotal - cur.BuildElapsed:0.0}s left)",
                StructureState.SpinUp => $"Spinning up… {cur.SpinUpLeft:0.0}s",
                _ => cur.Def.Weapon == null ? "Operational" : "Active",
            };
            if (target is not null)
            {
                // Launcher text order: flyers out, then a launch countdown, then waiting.
                if (cur.Def.Weapon is { Mode: WeaponMode.Launcher })
                {
                    target.Text = cur.ActiveFlyers > 0 ? $"{cur.ActiveFlyers} flyer(s) out" :
                        cur.LaunchTimer > 0 ? $"Next launch in {cur.LaunchTimer:0.0}s" : "Waiting for a target";
                }
                else if (cur.Def.Weapon != null)
                {
                    // The target name is null when there is no target or the targeted flyer or
                    // structure can no longer be found.
                    string? tn = cur.Target.IsNone ? null : cur.Target.IsFlyer
                        ? world.GetFlyer(cur.Target.Id)?.Def.Name
                        : world.GetStructure(cur.Target.Id)?.Def.Name;
                    target.Text = tn != null ? "Target: " + tn : (cur.Firing ? "No target in range" : "Not firing yet");
                }
            }
        };
    }
}
