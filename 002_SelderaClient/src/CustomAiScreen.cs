using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim.Ai;

namespace Seldera.Client;

/// <summary>
/// The ai.json's "personalities/custom1" and "custom2": the two computer players
/// you can tune by hand, one tab each. Every edit is saved as soon as it is made.
/// A highlighted value differs from the one "balanced" has.
/// </summary>
public partial class CustomAiScreen : Control
{
    private TabContainer _tabs;
    private AiConfig _ai;
    private Personality _balanced;

    /// <summary>Called when the screen is closed, so the menu can show itself again.</summary>
    public event Action Closed;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = Ui.BuildTheme();

        // An opaque backdrop hides whatever is behind the screen.
        var scrim = new ColorRect { Color = new Color("0b0f13") };
        scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(scrim);

        var center = new CenterContainer();
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(720, 0) };
        panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, new Color("2c3540"), 8, 1, 22));
        center.AddChild(panel);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        panel.AddChild(box);

        var title = Ui.Label("Custom AI", 26, Palette.Flux);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(title);
        box.AddChild(Ui.Label("Two computer players to tune by hand. Pick \"custom1\" or \"custom2\" as the personality to play against or watch one. Highlighted values differ from \"balanced\"; hover a name for what it does.", 12, Palette.TextDim, wrap: true));

        _tabs = new TabContainer { CustomMinimumSize = new Vector2(0, 520) };
        box.AddChild(_tabs);

        // Back only hides the screen, and Open rebuilds the pages each time it is shown.
        var back = Ui.Button("Back", () => { Visible = false; Closed?.Invoke(); }, 14);
        back.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        box.AddChild(back);
    }

    /// <summary>
    /// Reads ai.json and the saved values fresh, builds one tab per custom
    /// agent and shows the screen.
    /// </summary>
    public void Open()
    {
        _ai = DataLoader.LoadAi();
        // Without a "balanced" personality, a default Personality becomes the reference the
        // highlights and defaults compare against.
        _balanced = _ai.Utility.Personalities.TryGetValue("balanced", out var p) ? p : new Personality();
        // Old tabs are removed so that reopening rebuilds from the freshly loaded values instead
        // of adding duplicates.
        Ui.Clear(_tabs);
        foreach (var name in CustomAi.Names)
        {
            // The node name becomes the tab's title.
            var page = new Page(this, name) { Name = name };
            _tabs.AddChild(page);
        }
        Visible = true;
    }

    /// <summary>What the balanced preset in ai.json gives this dial.</summary>
    private double Default(AiDial dial) => AiDials.Get(_ai, _balanced, dial);

    /// <summary>
    /// One custom agent's dials, laid out in three groups: its personality
    /// weights, how it decides, and what things are worth and where they go.
    /// </summary>
    private sealed partial class Page : VBoxContainer
    {
        private readonly CustomAiScreen _screen;
        private readonly string _name;
        private Dictionary<string, double> _values;

        /// <summary>Every dial's name label and control, by the dial's key.</summary>
        private readonly Dictionary<string, (Label Name, SpinBox Num, CheckBox Flag)> _rows = new();

        public Page(CustomAiScreen screen, string name)
        {
            _screen = screen;
            _name = name;
            _values = CustomAi.Values(name);
            AddThemeConstantOverride("separation", 8);

            var bar = new HBoxContainer();
            bar.AddThemeConstantOverride("separation", 8);
            bar.AddChild(Ui.Label("Start from", 13, Palette.TextDim));
            // Any personality but the custom ones, to copy the weights from.
            var presets = _screen._ai.Utility.Personalities.Keys.Where(k => !CustomAi.Names.Contains(k)).ToArray();
            var preset = new OptionButton { FocusMode = Control.FocusModeEnum.None,
                                            TooltipText = "A personality from ai.json to copy the weights of" };
            foreach (var p in presets) preset.AddItem(p);
            bar.AddChild(preset);
            // Selected is -1 when nothing is picked, which falls back to the first preset.
            bar.AddChild(Ui.Button("Copy weights", () => CopyWeights(presets[Math.Max(0, preset.Selected)]), 12));
            bar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
            // With the map empty, every dial falls back to the balanced value. The empty set is
            // saved and the controls are redrawn.
            bar.AddChild(Ui.Button("Reset all to balanced", () => { _values.Clear(); Commit(); }, 12));
            AddChild(bar);

            var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                                               SizeFlagsVertical = SizeFlags.ExpandFill };
            AddChild(scroll);
            var inner = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            inner.AddThemeConstantOverride("separation", 6);
            scroll.AddChild(inner);

            (string Section, string Title)[] groups =
            {
                ("personality", "Personality weights"),
                ("utility", "How it decides"),
                ("candidates", "What things are worth, and where they go"),
            };
            foreach ((var section, var title) in groups)
            {
                inner.AddChild(Ui.Header(title));
                var grid = new GridContainer { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
                grid.AddThemeConstantOverride("h_separation", 12);
                grid.AddThemeConstantOverride("v_separation", 4);
                foreach (var dial in AiDials.All.Where(d => d.Section == section))
                {
                    AddRow(grid, dial);
                }
                inner.AddChild(grid);
            }
            Refresh();
        }

        /// <summary>One dial: its name (hover), its control, and what the balanced preset has it at.</summary>
        private void AddRow(GridContainer grid, AiDial dial)
        {
            var name = Ui.Label(dial.Label, 13);
            name.TooltipText = dial.Help;
            // Labels ignore the mouse by default, and Pass lets the name show its tooltip on
            // hover.
            name.MouseFilter = Control.MouseFilterEnum.Pass;
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            grid.AddChild(name);

            SpinBox num = null;
            CheckBox flag = null;
            if (dial.Toggle)
            {
                flag = new CheckBox { FocusMode = Control.FocusModeEnum.None, TooltipText = dial.Help };
                // Toggles are stored as 1 or 0, so they share the numeric value map with the spin
                // boxes.
                flag.Toggled += on => Change(dial, on ? 1 : 0);
                grid.AddChild(flag);
            }
            else
            {
                var spin = new SpinBox
                {
                    MinValue = dial.Min, MaxValue = dial.Max, Step = dial.Step,
                    CustomMinimumSize = new Vector2(110, 0), TooltipText = dial.Help,
                };
                spin.ValueChanged += v => Change(dial, v);
                num = spin;
                grid.AddChild(spin);
            }
            double d = _screen.Default(dial);
            grid.AddChild(Ui.Label(dial.Toggle ? $"balanced: {(d >= 0.5 ? "on" : "off")}" : $"balanced: {d:0.###}", 11, Palette.TextDim));
            _rows[dial.Key] = (name, num, flag);
        }

        private void Change(AiDial dial, double value)
        {
            // Values within 1e-9 of the balanced default are dropped rather than stored, so the
            // saved set only ever holds real overrides. Mark relies on this, because "has a key"
            // is what it takes to mean "differs from balanced".
            if (Math.Abs(value - _screen.Default(dial)) < 1e-9) _values.Remove(dial.Key);
            else _values[dial.Key] = value;
            // Saved on every change.
            CustomAi.Save(_name, _values);
            // Only this row's highlight is updated. A full Refresh would also rewrite the control
            // being edited.
            Mark(dial);
        }

        /// <summary>Copying makes this a copy of the preset: its weight dials become overrides (or not), the rest follow it.</summary>
        private void CopyWeights(string preset)
        {
            var p = _screen._ai.Utility.Personalities[preset];
            // Only personality dials are touched, and every other dial keeps whatever override it
            // had. A copied value equal to balanced clears the override instead of storing a
            // duplicate.
            foreach (var dial in AiDials.All.Where(d => d.IsPersonality))
            {
                double v = AiDials.Get(_screen._ai, p, dial);
                if (Math.Abs(v - _screen.Default(dial)) < 1e-9) _values.Remove(dial.Key);
                else _values[dial.Key] = v;
            }
            Commit();
        }

        private void Commit()
        {
            CustomAi.Save(_name, _values);
            Refresh();
        }

        /// <summary>Puts every control at its value - saved override, else the balanced preset's.</summary>
        private void Refresh()
        {
            foreach (var dial in AiDials.All)
            {
                // Every dial in AiDials.All must have a row, so each one needs a section among the
                // three groups built in the constructor.
                var (_, num, flag) = _rows[dial.Key];
                double v = _values.TryGetValue(dial.Key, out double o) ? o : _screen.Default(dial);
                // The NoSignal setters keep ValueChanged and Toggled from firing here. Otherwise
                // every dial would run Change and save once per refresh.
                num?.SetValueNoSignal(v);
                // Toggles read as on at 0.5 or above, the same threshold the "balanced:" label
                // uses.
                flag?.SetPressedNoSignal(v >= 0.5);
                Mark(dial);
            }
        }

        /// <summary>Highlights a dial's name while it differs from the balanced preset.</summary>
        private void Mark(AiDial dial)
        {
            _rows[dial.Key].Name.AddThemeColorOverride("font_color", _values.ContainsKey(dial.Key) ? Palette.Flux : Palette.Text);
        }
    }
}
