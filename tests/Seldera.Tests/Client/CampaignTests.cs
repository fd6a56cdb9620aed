/*
 * Drives the campaign screens through the client in this process: the board, the profile switcher,
 * mission briefings, the fail card, mission keys and field reviews. The smoke classes instead run
 * in a child host process. Every test instance gets a fresh profiles folder under the shared user
 * directory, and WriteProfile can seed campaign_1.cfg so that a test starts from completed
 * missions or pending intermissions. Button, Press and Shows here look only at visible nodes, and
 * this Shows accepts a label that merely contains the text.
 */
using System.Diagnostics;
using Godot;
using Seldera.Client;
using Seldera.Sim;
using static Seldera.Tests.Client.PlayTests;

namespace Seldera.Tests.Client;

/// <summary>The campaign as a user starts it: the board, profiles, missions and the smoke classes.</summary>
[Collection("Client")]
public class CampaignScreenTests
{
    /// <summary>
    /// A new GUID per test instance keeps each test's profiles apart, because xUnit creates a fresh
    /// instance for each test.
    /// </summary>
    readonly string _profiles = Path.Combine(ClientRun.UserDir, "profiles-" + Guid.NewGuid());

    /// <summary>
    /// FirstOrDefault returns null when no visible button has exactly this text, so tests can
    /// assert NotNull on the result.
    /// </summary>
    static Button Button(ClientRun run, string text) => All<Button>(run.Tree.Root).FirstOrDefault(b => b.Text == text && b.IsVisibleInTree())!;

    static void Press(ClientRun run, string text) => Click(run, Button(run, text));

    static bool Shows(ClientRun run, string text) => All<Label>(run.Tree.Root).Any(l => l.Text.Contains(text) && l.IsVisibleInTree());

    string Profile() => File.ReadAllText(Path.Combine(_profiles, "campaign_1.cfg"));

    void WriteProfile(string text)
    {
        Directory.CreateDirectory(_profiles);
        // Prepends a version 1 meta section that names the profile, so the text passed in need
        // only hold the later sections.
        File.WriteAllText(Path.Combine(_profiles, "campaign_1.cfg"), "[meta]\nversion=1\nname=\"Ace\"\n" + text);
    }

    [Fact]
    public void NewProfileWinsFirstContactFromTheBoardAndOpensTheNextMission()
    {
        using var run = ClientRun.Start("--campaign", "--profiles=" + _profiles);
        run.Frames(2);
        // With no profile the switcher opens on its own.
        Press(run, "New campaign");
        run.Frames(1);
        All<LineEdit>(run.Tree.Root).First(e => e.IsVisibleInTree()).Text = "Tester";
        Click(run, All<CheckButton>(run.Tree.Root).First(c => c.IsVisibleInTree()));
        Press(run, "Start");
        Press(run, "Close");
        Assert.NotNull(Button(run, "Profile: Tester (Veteran)  ▾"));
        Press(run, "Start mission");
        // Waits up to 10 frames for the briefing's first objective, then taps Enter.
        run.Until(() => Shows(run, "FIRST OBJECTIVE"), 10);
        Tap(Key.Enter);
        run.Frames(2);
        // Sends two placements as player 0 through the session directly, without placing them by
        // mouse.
        run.Session.Send(new PlaceCommand(0, "nodejack", 16, 5, Facing.North));
        run.Session.Send(new PlaceCommand(0, "picket_turret", 20, 11, Facing.East));
        // Blocking lines (the firing bay, then the debrief) wait for Enter.
        run.Until(() =>
        {
            // Enter is tapped only while a blocking line is up; the large frame cap leaves room
            // for the whole mission to play out.
            if (run.Session.Comms?.IsBlocking == true) Tap(Key.Enter);
            return Shows(run, "MISSION COMPLETE");
        }, 20000);
        Assert.True(Shows(run, "Now open: Beyond the Front"));
        // The expected text includes the empty line that follows the section header in the saved
        // file.
        Assert.Contains("[completed]\n\nfirst-contact=true", Profile());
        Press(run, "Campaign");
        run.Frames(1);
        Press(run, "•  2. Beyond the Front");
        Assert.False(Button(run, "Start mission").Disabled);
    }

    [Fact]
    public void MissionLostByItsFailConditionShowsTheFailedCard()
    {
        using var run = ClientRun.Start("--mission=first-contact", "--profiles=" + _profiles);
        run.Until(() => run.Session?.BriefingOpen == true, 10);
        Tap(Key.Enter);
        run.Frames(2);
        Press(run, "Help");
        // Each Equal tap gets its own frame.
        for (int i = 0; i < 3; i++) { Tap(Key.Equal); run.Frames(1); }
        // Quarter-second frames at 4× reach the range's ten-minute close quickly.
        var lost = run.Session.Scenario!;
        while (!lost.Finished) run.Session._Process(0.25);
        run.Until(() => Shows(run, "The range closed before the drill was done."), 20000);
        Assert.True(Shows(run, "MISSION FAILED"));
        Assert.NotNull(Button(run, "Retry"));
        // The mission help beside it keeps its own way back in.
        Press(run, "Restart");
        // A different scenario object together with an open briefing shows that Restart began the
        // mission again.
        run.Until(() => run.Session.Scenario != lost && run.Session.BriefingOpen, 10);
    }

    [Fact]
    public void MissionKeysOpenTheLogLocateTheObjectiveAndGiveHints()
    {
        using var run = ClientRun.Start("--mission=first-contact", "--profiles=" + _profiles);
        run.Until(() => run.Session?.BriefingOpen == true, 10);
        Tap(Key.Enter);
        run.Frames(2);
        Assert.True(Shows(run, "10:00 left"));
        int markers = 0;
        // Markers are counted only from this point; after J and L, exactly one marker must have
        // arrived and the log must be visible.
        run.Session.MarkerReceived += _ => markers++;
        Tap(Key.J);
        Tap(Key.L);
        run.Frames(2);
        Assert.Equal(1, markers);
        Assert.True(run.Find<Control>("CommsLog").Visible && Shows(run, "Mara Venn · Radio"));
        // The open log lies over the objective tracker and its Help button.
        Press(run, "Close [L / Esc]");
        Press(run, "Help");
        run.Frames(2);
        Assert.True(Shows(run, "A Nodejack goes exactly on a crystal."));
    }

    [Fact]
    public void ProfilesAreCreatedUsedRenamedAndDeletedUnderTheProfilesFolder()
    {
        // The flag adds a nested folder and a trailing slash, and the profiles must still land in
        // that nested directory.
        using var run = ClientRun.Start("--campaign-profiles", "--profiles=" + _profiles + "/nested/");
        run.Frames(2);
        foreach (var name in new[] { "Ace", "Bea" })
        {
            Press(run, "New campaign");
            run.Frames(1);
            All<LineEdit>(run.Tree.Root).First(e => e.IsVisibleInTree()).Text = name;
            Press(run, "Start");
        }
        string root = Path.Combine(_profiles, "nested");
        // After two creations the second profile is current; Use then makes the first current.
        Assert.Contains("current=2", File.ReadAllText(Path.Combine(root, "profiles.cfg")));
        Press(run, "Use");
        Assert.Contains("current=1", File.ReadAllText(Path.Combine(root, "profiles.cfg")));
        Press(run, "Rename");
        // The padded name is saved trimmed.
        All<LineEdit>(run.Tree.Root).First(e => e.IsVisibleInTree()).Text = "  Ace Two  ";
        Press(run, "Save");
        Assert.Contains("name=\"Ace Two\"", File.ReadAllText(Path.Combine(root, "campaign_1.cfg")));
        // Deletes through the last visible Delete button; profile 2's file disappears and the
        // label shows the renamed first profile.
        Click(run, All<Button>(run.Tree.Root).Last(b => b.Text == "Delete" && b.IsVisibleInTree()));
        Confirm(run, "Delete profile");
        Assert.False(File.Exists(Path.Combine(root, "campaign_2.cfg")));
        Assert.NotNull(Button(run, "Profile: Ace Two  ▾"));
    }

    [Fact]
    public void BoardBriefsLockedMissionsAndContractEnquiries()
    {
        WriteProfile("[completed]\nfirst-contact=true\n");
        using var run = ClientRun.Start("--campaign", "--profiles=" + _profiles);
        run.Frames(2);
        // One completed mission in the seeded profile gives the one-of-three count on the board.
        Assert.True(Shows(run, "1 of 3 missions complete") && Shows(run, "Basic Training · mission 2 of 2"));
        Press(run, "–  1. Hardpoint");
        Assert.True(Shows(run, "Locked: needs Basic Training"));
        Assert.True(Button(run, "Start mission").Disabled);
        Press(run, "Water · Orrin Salvage Guild");
        Assert.True(Shows(run, "WATER / CONTRACT ENQUIRY") && Shows(run, "Client: Orrin Salvage Guild"));
    }

    [Fact]
    public void PendingFieldReviewPlaysOnTheBoardAndIsAcknowledged()
    {
        // With all three missions complete and an intermission pending, the board opens on its
        // field review.
        WriteProfile("[completed]\nfirst-contact=true\nbeyond-the-front=true\nhardpoint=true\n[intermissions_pending]\nfirst-contract=true\n");
        using var run = ClientRun.Start("--campaign", "--profiles=" + _profiles);
        run.Frames(2);
        Assert.True(Shows(run, "FIELD REVIEW") && Shows(run, "First contract on the books, Ace."));
        // Taps Enter every frame, up to 100 frames, until the review is no longer shown.
        run.Until(() =>
        {
            Tap(Key.Enter);
            return !Shows(run, "FIELD REVIEW");
        }, 100);
        // Acknowledging the review moves the intermission under [intermissions_seen] and also sets
        // a flag under [flags].
        Assert.Contains("[intermissions_seen]\n\nfirst-contract=true", Profile());
        Assert.Contains("[flags]\n\nmet-ilan=true", Profile());
    }

    [Theory]
    [InlineData("CampaignFeaturesSmoke", "Campaign shared features smoke passed.", "--mission=first-contact")]
    [InlineData("CampaignPresentationSmoke", "CAMPAIGN PRESENTATION SMOKE PASSED", "--mission=first-contact")]
    [InlineData("CampaignPortraitSmoke", "Campaign portrait smoke passed", "--mission=first-contact", "--portrait=ilan")]
    [InlineData("PausedDialogueInputSmoke", "Paused dialogue input smoke passed", "--mission=hardpoint")]
    public void SmokeClassPrintsItsPassLine(string smoke, string passed, params string[] flags)
    {
        // Each runs in its own host process, as Godot runs it: the features smoke changes the
        // campaign's static store.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The arguments are the host assembly, the client path, headless mode at a fixed 60 fps, a
        // quit after 3000, the smoke class after -s, and after -- this test's profiles folder
        // followed by the case's own flags.
        foreach (var arg in new[] { typeof(GodotHost.Host).Assembly.Location, "--path", TestData.Client, "--headless",
            "--fixed-fps", "60", "--quit-after", "3000", "-s", smoke, "--", "--profiles=" + _profiles }.Concat(flags))
            start.ArgumentList.Add(arg);
        // The child process gets the same user directory that the in-process runs use.
        start.Environment["SELDERA_USER"] = ClientRun.UserDir;
        using var host = Process.Start(start)!;
        // Stderr is read asynchronously while stdout is read to the end; reading the two one after
        // the other could stall if the unread pipe filled.
        var error = host.StandardError.ReadToEndAsync();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // Both an exit code of 0 and the pass line are required, and a failure message carries
        // everything the process printed.
        Assert.True(host.ExitCode == 0 && output.Contains(passed), output + error.Result);
    }
}
