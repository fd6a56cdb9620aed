/*
 * Builds the whole menu once in _Ready, and Open then reloads game data and settings, syncs the
 * controls without firing their handlers, and rebuilds the layout blocks. Volume and mute handlers
 * write into GameSettings and then go through ApplyAudio, which refreshes the label, applies the
 * audio and saves. Layout tiles call back into Clicked or Swap, and every swap stores the new
 * order, saves, and rebuilds every block from scratch. Back clears any pending pick, hides the
 * screen and raises Closed.
 */
using System;
using System.Linq;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>
/// Settings menu: per-unit-set side-panel layout (swap tiles), and sound — an effects
/// volume slider and a mute checkbox that applies immediately (M mutes in battle too).
/// Everything is saved as the player changes it.
/// </summary>
public partial class SettingsScreen : Control
{
    /// <summary>
    /// Assigned only in Open, but BuildLayouts, SetBlock and Swap all read it, so Open has to run
    /// before any layout is built or swapped.
    /// </summary>
    GameData _data;
    VBoxContainer _layouts;
    HSlider _volume;
    Label _volumeText;
    CheckBox _mute;
    /// <summary>
    /// First tile of a click-then-click swap, or null. It is reset on every rebuild and on Back
    /// because rebuilt tiles replace the old ones.
    /// </summary>
    LayoutTile _picked;

    public event Action Closed;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();
        var bg = new ColorRect { Color = new Color("0b0f13") };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(bg);
        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(780, 0) };
        panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("2c3540"), 8, 1, 22));
        center.AddChild(panel);
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 10);
        panel.AddChild(v);
        var title = Ui.Label("Settings", 26, Palette.Flux);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        v.AddChild(title);

        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0, 460),
        };
        v.AddChild(scroll);
        var content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(content);

        // --- sound ---------------------------------------------------------------
        content.AddChild(Ui.Header("Sound"));
        var soundRow = new HBoxContainer();
        soundRow.AddThemeConstantOverride("separation", 10);
        soundRow.AddChild(Ui.Label("Effects volume", 13, Palette.TextDim));
        _volume = new HSlider
        {
            MinValue = 0, MaxValue = 100, Step = 5,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            FocusMode = Control.FocusModeEnum.None,
        };
        _volume.ValueChanged += value =>
        {
            // Maps the 0–100 slider, in steps of 5, onto a 0–1 setting, so 35 becomes 0.35.
            GameSettings.SfxVolume = (float)value / 100f;
            ApplyAudio();
        };
        soundRow.AddChild(_volume);
        _volumeText = Ui.Label("");
        _volumeText.CustomMinimumSize = new Vector2(44, 0);
        soundRow.AddChild(_volumeText);
        _mute = new CheckBox { Text = "Mute", FocusMode = Control.FocusModeEnum.None };
        _mute.Toggled += on =>
        {
            GameSettings.SfxMuted = on;
            ApplyAudio();
        };
        soundRow.AddChild(_mute);
        content.AddChild(soundRow);
        content.AddChild(Ui.Label("M mutes and unmutes during a match.", 11, Palette.TextDim));

        // --- unit layout ---------------------------------------------------------
        var unitsHeader = new HBoxContainer();
        var unitsTitle = Ui.Header("Unit layout");
        unitsTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        unitsHeader.AddChild(unitsTitle);
        unitsHeader.AddChild(Ui.Button("Reset to defaults", () =>
        {
            GameSettings.ResetLayout();
            GameSettings.Save();
            BuildLayouts();
        }, 11));
        content.AddChild(unitsHeader);
        content.AddChild(Ui.Label("How each set's units are arranged in the side panel. Drag a unit onto another to swap them (or click one, then the other).",
            12, Palette.TextDim, true));
        _layouts = new VBoxContainer();
        _layouts.AddThemeConstantOverride("separation", 8);
        content.AddChild(_layouts);

        var back = Ui.Button("Back", () =>
        {
            _picked = null;
            Visible = false;
            Closed?.Invoke();
        });
        back.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        v.AddChild(back);
    }

    public void Open()
    {
        _data = DataLoader.Load();
        GameSettings.Load();
        // The NoSignal setters keep the loaded values from triggering the handlers, which would
        // apply and save again. Rounding turns a stored 0.35 back into 35.
        _volume.SetValueNoSignal(Mathf.Round(GameSettings.SfxVolume * 100f));
        _mute.SetPressedNoSignal(GameSettings.SfxMuted);
        // Set directly here because no ValueChanged fires to reach ApplyAudio.
        _volumeText.Text = $"{GameSettings.SfxVolume * 100f:0}%";
        BuildLayouts();
        Visible = true;
    }

    void ApplyAudio()
    {
        _volumeText.Text = $"{GameSettings.SfxVolume * 100f:0}%";
        GameSettings.ApplyAudio();
        // Runs on every slider step and every mute toggle, so each change is persisted
        // immediately.
        GameSettings.Save();
    }

    void BuildLayouts()
    {
        _picked = null;
        Ui.Clear(_layouts);
        // one block per unit set: the workshop kit first, then each element's set
        _layouts.AddChild(SetBlock("common", "Workshop", Palette.Text));
        var elements = Enum.GetValues<Element>();
        // Places element sets two per row. With five elements the rows hold 2, 2 and 1 blocks,
        // since Take(2) returns what is left.
        for (int i = 0; i < elements.Length; i += 2)
        {
            var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddThemeConstantOverride("separation", 14);
            foreach (var element in elements.Skip(i).Take(2))
                row.AddChild(SetBlock(GameData.UnitSetKey(element), element.ToString(),
                    Palette.ElementColor(element)));
            _layouts.AddChild(row);
        }
    }

    Control SetBlock(string set, string name, Color color)
    {
        var block = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        block.AddThemeConstantOverride("separation", 4);
        block.AddChild(Ui.Label(name, 13, color));
        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        // Tile pos shows the unit at order[pos], and pos is the index that later reaches Swap.
        var order = GameSettings.Order(_data, set);
        for (int pos = 0; pos < order.Count; pos++)
            grid.AddChild(new LayoutTile(this, set, pos, _data.Units[order[pos]]));
        block.AddChild(grid);
        return block;
    }

    // --- tile drag & drop -----------------------------------------------------

    public void Swap(string set, int a, int b)
    {
        // Swapping a position with itself would change nothing, so this return skips a needless
        // save and rebuild.
        if (a == b) return;
        // Re-reads the stored order rather than trusting the tiles, exchanges the two positions
        // and writes the result back. For example, an order of [x, y, z] swapped at 0 and 2
        // becomes [z, y, x].
        var order = GameSettings.Order(_data, set);
        (order[a], order[b]) = (order[b], order[a]);
        GameSettings.SetOrder(_data, set, order);
        GameSettings.Save();
        // The rebuild recreates the tiles so each tile's Index matches the new order, and it also
        // clears _picked.
        BuildLayouts();
    }

    public void Clicked(LayoutTile tile)
    {
        // With no pick yet, or a pick from another set, this click just moves the highlight to the
        // new tile. Cross-set swaps are therefore impossible.
        if (_picked == null || _picked.Set != tile.Set)
        {
            _picked?.SetPicked(false);
            _picked = tile;
            tile.SetPicked(true);
            return;
        }
        var first = _picked;
        // The pick is cleared before acting. Clicking the same tile twice cancels the pick, and
        // clicking a second tile in the same set swaps the two.
        _picked = null;
        if (first == tile) { tile.SetPicked(false); return; }
        Swap(tile.Set, first.Index, tile.Index);
    }
}
