/*
 * Runs a smoke test that plays a four-line radio transmission for one actor and captures a
 * screenshot for each expression. After the start briefing is dismissed, it first checks the
 * portrait path fallbacks on a standalone `CommsPortrait`. It then injects the preview
 * conversation into the live scenario and starts it. Each later step checks the visible portrait's
 * resolved file, its size and its shape, saves a screenshot, and advances the conversation. The
 * step counter `_expressionIndex` moves the expected expression and the shown line forward
 * together.
 */
using System;
using System.Linq;
using Godot;
using Seldera.Client;
using Seldera.Sim.Scenarios;

// Plays a short real transmission independently of gameplay state and captures the expression set.
// Pass --portrait=mara or --portrait=ilan in the user arguments after the -- separator.
public partial class CampaignPortraitSmoke : SceneTree
{
    /// <summary>
    /// The order must match the four preview lines. _expressionIndex indexes both the expected file name
    /// and the line currently shown.
    /// </summary>
    private readonly string[] _expressions = ["neutral", "smiling", "frowning", "surprised"];
    private string _speaker = "mara";
    /// <summary>
    /// Total run time, never reset, which bounds the whole run to 15 seconds.
    /// </summary>
    private double _age;
    /// <summary>
    /// Time since the last step, reset at each transition so each wait is measured from when that
    /// step began.
    /// </summary>
    private double _stageAge;
    private int _phase;
    private int _expressionIndex;
    private GameSession _session;

    public override void _Initialize()
    {
        // Takes the text after the 11-character `--portrait=` prefix; for example
        // `--portrait=ilan` gives `ilan`. With no such argument the speaker is `mara`.
        _speaker = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--portrait="))?[11..] ?? "mara";
        // This throw happens in `_Initialize`, outside the try/catch used in `_Process`.
        _speaker = _speaker is "mara" or "ilan"
            ? _speaker
            : throw new ArgumentException("Preview supports --portrait=mara or --portrait=ilan.");
        Root.CallDeferred(Node.MethodName.AddChild, new Main { Name = "Main" });
    }

    public override bool _Process(double delta)
    {
        _age += delta;
        _stageAge += delta;
        try
        {
            // The session reference is cached once it is found; until the scenario exists, the
            // frame returns early without running any phase.
            _session ??= Root.GetNodeOrNull<GameSession>("Main/Session");
            if (_session?.Scenario == null)
            {
                return false;
            }

            if (_phase == 0 && _age > 0.4)
            {
                // Dismiss the start briefing like any player, then prepare only this preview conversation.
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter, Pressed = true });
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.Enter });
                _phase = 1;
                _stageAge = 0;
            }
            else if (_phase == 1 && _stageAge > 0.15 && !_session.BriefingOpen)
            {
                // Prove the radio's optional-asset fallbacks and path contract before live rendering.
                var fallback = new CommsPortrait();
                fallback.SetSpeaker(_speaker, "Portrait Preview", Colors.White, "missing-expression");
                // An unknown expression should resolve to the actor's `neutral.png`.
                Check(fallback.ResolvedPortraitPath?.EndsWith($"/{_speaker}/neutral.png") == true,
                    "Missing expression must use neutral.");
                fallback.SetSpeaker("portrait-smoke-missing", "Missing Actor", Colors.White, null);
                Check(fallback.ResolvedPortraitPath == null, "An actor without images must use a placeholder.");
                fallback.SetSpeaker("../mara", "Invalid", Colors.White, null);
                Check(fallback.ResolvedPortraitPath == null, "Asset paths must not accept traversal.");
                // The probe is freed explicitly because it was never added to the tree.
                fallback.Free();

                // Keep exactly four lines: neutral, smiling, frowning, surprised.
                _session.Scenario.Definition.Presentation.Dialogues["portrait-preview"] = new ScenarioConversation
                {
                    Mode = ScenarioCommsMode.Radio, Title = $"{_speaker.ToUpperInvariant()} PORTRAIT PREVIEW",
                    Lines =
                    {
                        new ScenarioDialogueLine { Speaker = "mara", Expression = "neutral", Text = "Recovery order confirmed. Keep the original records intact." },
                        new ScenarioDialogueLine { Speaker = "mara", Expression = "smiling", Text = "That's the run. Grid, angles, cover. Good work." },
                        new ScenarioDialogueLine { Speaker = "mara", Expression = "frowning", Text = "A Registry certificate is supposed to end arguments like this one. Not start them." },
                        new ScenarioDialogueLine { Speaker = "mara", Expression = "surprised", Text = "With valid credentials. Ours." },
                    },
                };
                // Only the speaker and the text are replaced, so each line keeps its expression
                // and its position in the order neutral, smiling, frowning, surprised. `ilanText`
                // has four entries to match the four lines.
                if (_speaker == "ilan")
                {
                    var ilanLines = _session.Scenario.Definition.Presentation.Dialogues["portrait-preview"].Lines;
                    string[] ilanText =
                    [
                        "Three Beacons, three authorization broadcasts. Take them in any order.",
                        "And the range is still standing. Appreciated.",
                        "Three genuine signatures, in a chronology that can't be right.",
                        "There's a fourth controller. It was idle until the others went down.",
                    ];
                    for (int i = 0; i < ilanLines.Count; i++)
                    {
                        ilanLines[i].Speaker = _speaker;
                        ilanLines[i].Text = ilanText[i];
                    }
                }
                _session.Comms.Play("portrait-preview", _session.World.Time, false);
                // Phase 2 expects index 0, the neutral line, to be showing after this single
                // `Advance`.
                _session.Comms.Advance();
                DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath("res://screenshots/portraits"));
                _phase = 2;
                _stageAge = 0;
            }
            else if (_phase == 2 && _stageAge > 0.4)
            {
                var transmission = Root.FindChild("RadioTransmission", true, false) as Control;
                // Checking for null before reading `Visible` or `Size` lets a missing transmission
                // fail with this message instead of a null dereference.
                Check(transmission != null && transmission.Visible && transmission.Size.Y < 210,
                    "Portrait transmission must remain compact and visible.");
                // Each `Single` call throws unless there is exactly one match, which also fails
                // the run if the layout changes.
                var portrait = transmission.GetChildren(false).OfType<HBoxContainer>().Single()
                    .GetChildren(false).OfType<CommsPortrait>().Single();
                Check(portrait.ResolvedPortraitPath?.EndsWith($"/{_speaker}/{_expressions[_expressionIndex]}.png") == true,
                    "Wrong actor or expression loaded.");
                // Width and height may differ by less than one pixel.
                Check(Math.Abs(portrait.Size.X - portrait.Size.Y) < 1, "Portrait frame must stay square.");
                ((Texture2D)Root.GetTexture()).GetImage()
                    .SavePng($"res://screenshots/portraits/{_speaker}-{_expressions[_expressionIndex]}.png");
                _expressionIndex++;
                if (_expressionIndex == _expressions.Length)
                {
                    GD.Print("Campaign portrait smoke passed: four expressions, neutral fallback, placeholder fallback and safe paths.");
                    Quit();
                    _phase = 3;
                }
                else
                {
                    // Two Advance calls per step are expected to bring up the next line, matching
                    // the incremented _expressionIndex.
                    _session.Comms.Advance(); _session.Comms.Advance();
                    // Restarts the 0.4 s wait so the next line has time to render before its
                    // check.
                    _stageAge = 0;
                }
            }
            if (_age > 15.0) throw new Exception("Portrait preview timed out.");
        }
        catch (Exception error)
        {
            GD.PrintErr(error);
            Quit(1);
        }
        // Returning false keeps the tree running until `Quit` is called.
        return false;
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }
}
