/*
 * Fills a popup with one button row per unit option, plus a Cancel button. Each row shows an icon,
 * the name, cost and influence requirement, and then either the unit's purpose or the reason it
 * cannot be picked. _Ready must run before Show, because Show writes into _box. Picking a row
 * hides the popup and passes the unit id to the caller's callback.
 */
using System;
using System.Collections.Generic;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>
/// Build picker: icon on the left, readable labels on the right.
/// </summary>
public partial class UnitPicker : PopupPanel
{
    private VBoxContainer _box = null!;

    public override void _Ready()
    {
        _box = new VBoxContainer { CustomMinimumSize = new Vector2(340, 0) };
        AddChild(_box);
    }

    /// <summary>
    /// The popup can be shown again and again, because each call clears the earlier rows.
    /// disabledReason returns null for a pickable unit, and otherwise the text shown in place of
    /// Purpose.
    /// </summary>
    public void Show(string title, string note,
        List<UnitDef> options, Func<string, string?> disabledReason, Color team,
        GameData data, Action<string> onPick)
    {
        Ui.Clear(_box);
        _box.AddChild(Ui.Label(title, 15));
        _box.AddChild(Ui.Label(note, 11, Palette.TextDim, true));

        foreach (UnitDef d in options)
        {
            string? why = disabledReason(d.Id);
            Button row = new() { CustomMinimumSize = new Vector2(0, 58), FocusMode = Control.FocusModeEnum.None, Disabled = why != null };
            // Ignore lets clicks on the icon and the labels fall through to the button.
            HBoxContainer h = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            h.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // Insets the content 6 px on every side inside the 58 px-tall button.
            h.OffsetLeft = 6; h.OffsetTop = 6; h.OffsetBottom = -6; h.OffsetRight = -6;

            UnitIcon icon = new(44); icon.SetUnit(d, team);
            h.AddChild(icon);

            VBoxContainer txt = new() { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            txt.AddThemeConstantOverride("separation", 0);
            txt.AddChild(Ui.Label($"{d.Name}   ◆ {data.CostOf(d):0}   ·   {InfluenceReport.Describe(d.Requires)}", 13));
            // A disabled row shows its reason in the Invalid colour instead of the unit's Purpose.
            txt.AddChild(Ui.Label(why ?? d.Purpose, 11, why != null ? Palette.Invalid : Palette.TextDim, true));
            h.AddChild(txt);

            row.AddChild(h);
            string id = d.Id;
            // The popup hides before onPick runs, so the callback finds the popup already closed
            // and can open another.
            row.Pressed += () => { Hide(); onPick(id); };
            _box.AddChild(row);
        }
        _box.AddChild(Ui.Button("Cancel", Hide, 13));
        PopupCentered();
    }
}
