/*
 * Runs an end-to-end smoke test of campaign features as a scene tree with a three-phase state
 * machine driven by `_Process`. The first phase rebuilds the live scenario with an extra meter and
 * two markers, then waits for the briefing to close before checking them. The second phase points
 * the campaign store at a scratch profile and records wins so that exactly one review is pending.
 * The last phase plays and acknowledges that review and confirms a replayed win does not queue it
 * again. Any failed check or a 15-second stall in a phase exits with code 1.
 */
using System;
using System.Linq;
using Godot;
using Seldera.Client;
using Seldera.Sim.Scenarios;

// Exercises secondary missions, the one sanctioned global discovery and the nonblocking campaign
// review against the shared Godot session owner.
public partial class CampaignFeaturesSmoke : SceneTree
{
    /// <summary>
    /// Created in `_Initialize` but only attached to the tree later, which is why the session is
    /// looked up by path instead of read from this field.
    /// </summary>
    private Main _main;
    private GameSession _session;
    /// <summary>
    /// Seconds since the current phase began; each phase transition resets it, so the 15-second
    /// timeout applies per phase rather than to the whole run.
    /// </summary>
    private double _age;
    private int _phase;

    public override void _Initialize()
    {
        _main = new Main { Name = "Main" };
        // The add is deferred, so `Main/Session` does not exist yet; phase 0 keeps polling until
        // it does.
        Root.CallDeferred(Node.MethodName.AddChild, _main);
    }

    public override bool _Process(double delta)
    {
        _age += delta;
        try
        {
            // The live scenario verifies meters, secondary marker and its single global discovery.
            if (_phase == 0 && _age > 0.4)
            {
                // Until the session and its scenario exist, this branch does nothing and phase 0
                // retries on the next frame.
                var scenario = (_session = Root.GetNodeOrNull<GameSession>("Main/Session"))?.Scenario;
                if (scenario != null)
                {
                    // Reloads a fresh definition by id so the extra meter and markers go onto a
                    // new copy instead of into the running scenario's state.
                    ScenarioDefinition definition = Campaigns.Load(scenario.Definition.Id);
                    definition.Meters.Add(new ScenarioMeter
                    {
                        Id = "stress",
                        Label = "Lattice instability",
                        Initial = 35,
                        Maximum = 100,
                        Rates = { new ScenarioMeterRate { Rate = 1 } },
                    });
                    // No right-click dependency: forecast and hazard appear as soon as the stage begins.
                    definition.Stages[0].OnEnter.Add(new ScenarioAction
                    {
                        Kind = ScenarioActionKind.AddMarker, Marker = new ScenarioMarker
                        {
                            Id = "forecast",
                            Label = "Forecast deposit / survey site",
                            Point = new ScenarioPoint { X = 35, Y = 24 },
                            Radius = 4,
                        },
                    });
                    // Stage 0 now gets two markers on entry, which matches the marker count of 2
                    // checked in phase 1.
                    definition.Stages[0].OnEnter.Add(new ScenarioAction
                    {
                        Kind = ScenarioActionKind.AddMarker, Marker = new ScenarioMarker
                        {
                            Id = "hazard",
                            Label = "Tremor warning",
                            Warning = true,
                            Point = new ScenarioPoint { X = 48, Y = 24 },
                            Radius = 6,
                            Seconds = 30,
                        },
                    });
                    // Restarting with the modified definition is what makes the new meter and the
                    // enter actions take effect.
                    _session.StartScenario(_session.Data, definition, null, null, null);
                    (Root.FindChild("CameraRig", true, false) as CameraRig)?.CenterOn(new Vector2(41, 24));
                    // The camera is centred at X 41, between the forecast at X 35 and the hazard
                    // at X 48, so both markers appear in the screenshot.
                    _phase = 1;
                    _age = 0;
                }
            }
            else if (_phase == 1 && _age > 0.25 && _session.BriefingOpen)
            {
                // This sends a press and then a release, and repeats every frame while the
                // briefing stays open. Because this branch comes first, the checks below wait
                // until the briefing is closed, even after 1.0 s.
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, Pressed = true });
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter });
            }
            else if (_phase == 1 && _age > 1.0)
            {
                // If the briefing was skipped or the enter actions never ran, this count would not
                // equal 2.
                Check(_session.Scenario.Markers.Count == 2, "Both forecast and hazard markers must be active.");
                // The meter starts at 35 with a rate of 1, so after roughly a second of play it
                // should read above 35.
                Check(_session.Scenario.Meters["stress"] > 35, "Mission meter must advance.");
                ((Texture2D)Root.GetTexture()).GetImage().SavePng("res://screenshots/campaign/shared-features.png");

                // Keep the real screenshot profile untouched while persistence flows through the
                // same menu/campaign owners.
                DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(
                    "res://screenshots/campaign/scratch-profiles"));
                // All later profile and win writes go to this scratch directory, so the real
                // screenshot profile is never changed.
                Campaigns.Root = "res://screenshots/campaign/scratch-profiles/";
                Campaigns.CreateProfile(1, "Smoke Operator", false);
                CampaignManifest manifest = Campaigns.Manifest;
                manifest.Presentation.Characters["liaison"] = new ScenarioCharacter
                {
                    Name = "Mara Venn", Role = "Contract liaison",
                };
                manifest.Presentation.Dialogues["smoke-review"] = new ScenarioConversation
                {
                    Lines =
                    {
                        new ScenarioDialogueLine
                        {
                            Speaker = "liaison", Text = "Calibration filed, {callsign}. This review follows the contract debrief.",
                        },
                    },
                };
                // Registers the review whose conversation line contains `{callsign}`; phase 2
                // checks that this placeholder is replaced with the profile callsign.
                manifest.Intermissions.Add(new CampaignIntermission { Id = "smoke", Section = "tutorials", Count = 1, Conversation = "smoke-review" });
                // A replay of an already-cleared chapter must not hide or duplicate the pending review.
                Campaigns.RecordWin("first-contact", 10, 0);
                // Both wins are recorded before the check, so the pending list must hold `smoke`
                // exactly once, not twice and not zero times.
                Campaigns.RecordWin("beyond-the-front", 10, 0);
                Check(Campaigns.PendingIntermissions().SequenceEqual(new[] { "smoke" }), "Win must persist the pending review.");
                var campaign = Root.FindChild("Campaign", true, false) as CampaignScreen;
                Check(campaign != null, "Campaign screen missing.");
                // Opens the campaign screen so the phase 2 screenshot captures the pending review
                // as it looks in the menu.
                campaign.ShowWith(null);
                _phase = 2;
                _age = 0;
            }
            else if (_phase == 2 && _age > 0.5)
            {
                ((Texture2D)Root.GetTexture()).GetImage().SavePng("res://screenshots/campaign/shared-intermission.png");
                // The comms player is built directly from the persisted profile, not from the live
                // scenario, to prove the review can be recovered from saved state.
                var player = new ScenarioCommsPlayer(new ScenarioPresentation(), Campaigns.CompletedSet(), Campaigns.Callsign, Campaigns.Manifest, null, null);
                // The handler is subscribed before `BeginIntermissions`, so finishing the review
                // writes the acknowledgment back to the profile.
                player.IntermissionCompleted += Campaigns.AcknowledgeIntermission;
                player.BeginIntermissions(0, Campaigns.PendingIntermissions(), null);
                Check(player.Line?.Text.Contains("Smoke Operator") == true, "Recovered review must use the profile callsign.");
                // This advances line by line until no debrief is left, which should fire
                // `IntermissionCompleted`.
                while (player.DebriefPending)
                {
                    player.Advance();
                }
                Check(Campaigns.PendingIntermissions().Count == 0, "Acknowledgment must persist.");
                Campaigns.RecordWin("beyond-the-front", 9, 0);
                // This win repeats a chapter that is already cleared, so the pending list must
                // stay empty.
                Check(Campaigns.PendingIntermissions().Count == 0, "A replay must not queue the review again.");
                GD.Print("Campaign shared features smoke passed.");
                Quit();
                // Setting phase 3 stops every branch from running again on the frames before the
                // quit takes effect.
                _phase = 3;
            }
            if (_age > 15.0)
            {
                throw new Exception("Campaign shared features smoke timed out.");
            }
        }
        catch (Exception error)
        {
            GD.PrintErr(error);
            // Any exception, including a failed `Check`, ends the run with exit code 1 so the
            // failure is visible to a command-line caller.
            Quit(1);
        }
        // Returning false keeps the main loop running; only `Quit` ends it.
        return false;
    }

    private static void Check(bool ok, string message)
    {
        // Throwing instead of returning a flag sends every failure to the single catch in
        // `_Process`.
        if (!ok) throw new Exception(message);
    }
}
