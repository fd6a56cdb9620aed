/*
 * Drives the client's settings, custom AI, Map Lab and splash screens through ClientRun, clicking
 * and typing as a user would. Each test checks both what the screen shows and what it writes into
 * the user directory. Each test first deletes or copies the files it depends on, so it starts from
 * a known state. The settings and Map Lab tests put back the process-wide state they change (the
 * static GameSettings and the SELDERA_DATA variable). The Client collection keeps these tests from
 * running in parallel with the start tests.
 */
using System.Text.RegularExpressions;
using Godot;
using Seldera.Client;
using Seldera.Sim;
using Seldera.Sim.Ai;
using static Seldera.Tests.Client.PlayTests;

namespace Seldera.Tests.Client;

/// <summary>The settings, custom AI, Map Lab and splash screens, each from the start a user gives it.</summary>
[Collection("Client")]
public class ScreenTests
{
    /// <summary>
    /// Resolves names under ClientRun.UserDir, where the screens save, so tests can delete, read
    /// and compare those files directly.
    /// </summary>
    static string UserFile(string name) => Path.Combine(ClientRun.UserDir, name);

    /// <summary>
    /// Runs the client twice in one process. The first run must write settings.cfg on every change,
    /// with no save step; the second must read those values back.
    /// </summary>
    [Fact]
    public void SettingsAreSavedAsChangedAndReadBackAtTheNextStart()
    {
        // The saved row starts with tidewatch_array and ends with surge_driver, while the later
        // reset shows Surge Driver first, so the two clicks move the default first water tile to
        // the end.
        File.Delete(UserFile("settings.cfg"));
        using (var run = ClientRun.Start("--settings"))
        {
            // The property pattern is false while Find returns null, so Until keeps stepping
            // frames until the screen exists and is visible.
            run.Until(() => run.Find<SettingsScreen>("Settings") is { Visible: true });
            var screen = run.Find<SettingsScreen>("Settings");
            All<HSlider>(screen).Single().Value = 35;
            Click(run, All<CheckBox>(screen).Single(c => c.Text == "Mute"));
            var water = All<LayoutTile>(screen).Where(t => t.Set == "water").ToList();
            Click(run, water[0]);
            Click(run, water[2]);
            // The file is read right after the clicks, so it must already hold mute and the new
            // layout.
            string cfg = File.ReadAllText(UserFile("settings.cfg"));
            Assert.Contains("sfx_muted=true", cfg);
            Assert.Contains("water=\"tidewatch_array,tideglass_ward,surge_driver\"", cfg);
        }
        // A new process starts from the defaults.
        static void Fresh() { GameSettings.SfxVolume = 1; GameSettings.SfxMuted = false; GameSettings.ResetLayout(); }
        // GameSettings is static, so without this reset the second run could show 35 and muted
        // from memory and pass without ever reading the file.
        Fresh();
        using (var run = ClientRun.Start("--settings"))
        {
            run.Until(() => run.Find<SettingsScreen>("Settings") is { Visible: true });
            var screen = run.Find<SettingsScreen>("Settings");
            Assert.Equal(35, All<HSlider>(screen).Single().Value);
            Assert.True(All<CheckBox>(screen).Single(c => c.Text == "Mute").ButtonPressed);
            // TooltipText names the tile's item, so Tidewatch Array first shows the saved order
            // was applied instead of the default.
            Assert.Equal("Tidewatch Array", All<LayoutTile>(screen).First(t => t.Set == "water").TooltipText);
            // Reset must drop the [layout] section from the file and put Surge Driver back first
            // on screen at once.
            Press(run, screen, "Reset to defaults");
            Assert.DoesNotContain("[layout]", File.ReadAllText(UserFile("settings.cfg")));
            Assert.Equal("Surge Driver", All<LayoutTile>(screen).First(t => t.Set == "water").TooltipText);
        }
        // Later runs in this process start unmuted.
        File.Delete(UserFile("settings.cfg"));
        Fresh();
    }

    /// <summary>
    /// Edits dials on two custom pages and checks custom_ai.cfg after each action. It then watches
    /// custom1 against balanced to see that its zero weights change how it plays.
    /// </summary>
    [Fact]
    public void CustomAiDialsAreSavedAndTheCustomPersonalityIsOfferedAndPlaysItsOwnWay()
    {
        File.Delete(UserFile("custom_ai.cfg"));
        using var run = ClientRun.Start("--custom-ai");
        run.Until(() => run.Find<CustomAiScreen>("CustomAi") is { Visible: true });
        var screen = run.Find<CustomAiScreen>("CustomAi");
        // A dial is matched by its tooltip, which equals the AiDials help text for the key.
        // Searching one page keeps the custom1 and custom2 dials apart.
        SpinBox Dial(string page, string key) =>
            All<SpinBox>(screen.FindChild(page, true, false)).First(s => s.TooltipText == AiDials.Find(key).Help);
        // custom1 puts no worth on Nodejacks, Beacons or Relays.
        foreach (var key in new[] { "personality.economy", "personality.expansion", "personality.push" })
            Dial("custom1", key).Value = 0;
        // Fetched up front so Copy weights and Reset are pressed on this page's own buttons.
        var page2 = screen.FindChild("custom2", true, false);
        Press(run, screen, "custom2");
        Dial("custom2", "personality.defense").Value = 3;
        Dial("custom2", "utility.horizonSeconds").Value = 60;
        // The file already holds the new dial value with no save step.
        Assert.Contains("personality.defense=3", File.ReadAllText(UserFile("custom_ai.cfg")));
        // After Copy weights the personality.defense line is gone but horizonSeconds=60 stays.
        Press(run, page2, "Copy weights");
        string cfg = File.ReadAllText(UserFile("custom_ai.cfg"));
        Assert.DoesNotContain("personality.defense", cfg);
        Assert.Contains("utility.horizonSeconds=60", cfg);
        // Reset all to balanced removes custom2's section, while custom1's three zero weights stay
        // in the file.
        Press(run, page2, "Reset all to balanced");
        cfg = File.ReadAllText(UserFile("custom_ai.cfg"));
        Assert.DoesNotContain("[custom2]", cfg);
        // Blank lines are collapsed first so the match does not depend on spacing between
        // sections.
        Assert.Contains("[custom1]\npersonality.economy=0.0\npersonality.expansion=0.0\npersonality.push=0.0\n", cfg.Replace("\n\n", "\n"));

        Press(run, screen, "Back");
        var menu = run.Find<MainMenu>("Menu");
        // Seat pickers are told apart from other option buttons by their tooltip ending.
        var pickers = All<OptionButton>(menu).Where(o => o.TooltipText.EndsWith("computer plays")).ToList();
        Assert.Equal(3, pickers.Count);
        // Watch custom1 against balanced on a mirrored map.
        Choose(run, pickers[1], "custom1");
        Assert.Equal("custom1", pickers[1].Text);
        Press(run, menu, "Watch");
        run.Until(() => run.Session is { HasMatch: true });
        // Counts a player's structures other than its Core, that is, what it has placed itself.
        int Built(int player) => run.Session.World.Structures.Count(st => st.Owner == player && st.Def.Category != UnitCategory.Core);
        // The name check below puts custom1 in seat 0, so seat 1 is the balanced player; this
        // waits for its first placement.
        run.Until(() => Built(1) > 0, 60 * 300);
        // Mirrored balanced players make their first placements within a second of each other.
        run.Frames(450);
        // With economy, expansion and push at 0, custom1 has still placed nothing 450 frames after
        // the balanced player started.
        Assert.Equal(0, Built(0));
        Assert.Equal("Computer (custom1, hard)", run.Session.World.Players[0].Name);
        // Removed so later client runs start without these dials.
        File.Delete(UserFile("custom_ai.cfg"));
    }

    /// <summary>
    /// Steps seeds, changes players, symmetry and cell size, rejects bad input, saves to a copied
    /// balance.json, reverts, and toggles the lab with F6.
    /// </summary>
    [Fact]
    public void MapLabStepsSeedsAndPlayersSavesToBalanceAndReverts()
    {
        // Save edits balance.json where the data is read from, so the lab works on a copy.
        string data = Directory.CreateDirectory(UserFile("data")).FullName;
        // Every data file is copied, so the client finds a complete data set under SELDERA_DATA.
        foreach (var f in Directory.GetFiles(Path.Combine(TestData.Client, "data")))
            File.Copy(f, Path.Combine(data, Path.GetFileName(f)), true);
        // Kept to build the expected saved text and to confirm the source file is left unchanged.
        string shipped = TestData.Read("data/balance.json");
        // Set before Start so the client launched below reads the copy; the finally clears it for
        // other tests.
        System.Environment.SetEnvironmentVariable("SELDERA_DATA", data);
        try
        {
            using var run = ClientRun.Start("--maplab", "--seed=7");
            run.Until(() => run.Find<MapLab>("MapLab") is { Visible: true });
            var lab = run.Find<MapLab>("MapLab");
            var stats = All<Label>(lab).First(l => l.Text.StartsWith("Seed "));
            // Strips the seed label and the ms timing, leaving only the map description, so maps
            // can be compared.
            string Map() => Regex.Replace(stats.Text, @"^Seed \d+|\d+ ms", "");
            string seven = Map();
            // ▶ moves to seed 8, which must give a different map.
            Press(run, lab, "▶");
            Assert.StartsWith("Seed 8 ", stats.Text);
            Assert.NotEqual(seven, Map());
            // [ steps back to seed 7, and the description matches the first one again, so a seed
            // always regenerates the same map.
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Bracketleft, Pressed = true });
            run.Frames(2);
            Assert.Equal(seven, Map());
            // Later maps are previewed at minute 1, which generates faster.
            All<HSlider>(lab).First(h => h.TooltipText.StartsWith("Lab only")).Value = 1;
            Press(run, lab, "Random");
            // Random writes its seed into the first LineEdit, and the stats line must name that
            // same seed.
            Assert.StartsWith($"Seed {All<LineEdit>(lab).First().Text} ", stats.Text);

            Choose(run, All<OptionButton>(lab).Single(), "4 players");
            Click(run, All<CheckBox>(lab).Single(c => c.Text == "Mirrored terrain"));
            var cellArea = All<HSlider>(lab).First(h => h.TooltipText.StartsWith("Average tiles per Voronoi cell"));
            string before = Map();
            cellArea.Value = 300;
            // Polls until the description changes, because the lab regenerates after a short delay
            // instead of in the same frame.
            run.Until(() => Map() != before, 300, sleepMs: 5);
            Assert.Contains("150×150", stats.Text);
            Assert.Contains("land nearer each Core", stats.Text);
            // The preview texture has one pixel per tile, matching the 150×150 in the stats.
            Assert.Equal(new Vector2(150, 150), All<TextureRect>(lab).Single(t => t.Texture != null).Texture.GetSize());

            // Starting amounts must be numbers above 0; the mistake is reported and nothing changes.
            All<LineEdit>(lab).Single(e => e.PlaceholderText == "all as spawned").EmitSignal(LineEdit.SignalName.TextSubmitted, "50, none");
            var status = All<Label>(lab).First(l => l.Text.StartsWith("Flux per crystal:"));
            Assert.Equal("Flux per crystal: numbers above 0, separated by commas.", status.Text);
            Press(run, lab, "Save to balance.json");
            Assert.StartsWith("Saved to data/balance.json", status.Text);
            // Only the changed values are rewritten, in place.
            string edited = Regex.Replace(shipped, @"(""cellArea"": )[0-9.]+", "${1}300").Replace("\"symmetric\": true", "\"symmetric\": false");
            Assert.Equal(edited, File.ReadAllText(Path.Combine(data, "balance.json")));
            // The source data directory is untouched, so the save reached only the SELDERA_DATA
            // copy.
            Assert.Equal(shipped, TestData.Read("data/balance.json"));

            // The lab regenerates shortly after the last change, before the next click.
            string at300 = Map();
            // 400 is never saved, so Revert must bring the slider back to the saved 300.
            cellArea.Value = 400;
            run.Until(() => Map() != at300, 300, sleepMs: 5);
            Press(run, lab, "Revert");
            Assert.Equal("Reverted to the values in data/balance.json.", status.Text);
            Assert.Equal(300, All<HSlider>(lab).First(h => h.TooltipText.StartsWith("Average tiles per Voronoi cell")).Value);

            Press(run, lab, "Close (F6)");
            Assert.False(lab.Visible);
            // An F6 key event given to Input shows the lab again two frames after Close hid it.
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.F6, Pressed = true });
            run.Frames(2);
            Assert.True(lab.Visible);
        }
        finally { System.Environment.SetEnvironmentVariable("SELDERA_DATA", null); }
    }

    /// <summary>
    /// Skips the splash with Space in a --splash run, then with a click in a run with no flags,
    /// which also opens on the splash.
    /// </summary>
    [Fact]
    public void SplashIsSkippedByAKeyOrAClickThenTheMenuShows()
    {
        using (var run = ClientRun.Start("--splash"))
        {
            run.Until(() => run.Find<SplashScreen>("Splash") != null);
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Space, Pressed = true });
            run.Until(() => run.Find<MainMenu>("Menu") is { Visible: true }, 30);
            // The splash node is removed from the tree, not only hidden, once the menu shows.
            Assert.Null(run.Find<SplashScreen>("Splash"));
        }
        using (var run = ClientRun.Start())
        {
            run.Until(() => run.Find<SplashScreen>("Splash") != null);
            Click(run, run.Find<SplashScreen>("Splash"));
            run.Until(() => run.Find<MainMenu>("Menu") is { Visible: true }, 30);
        }
    }
}
