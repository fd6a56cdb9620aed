/*
 * Turns simulation events from the game session into sound effects, played through a fixed pool of
 * AudioStreamPlayer voices on an "Sfx" audio bus. Init subscribes OnEvents to the session, and
 * _Ready finds or creates the bus and builds the voice pool, so both must run before events can
 * make sound. OnEvents maps each event to a Sound record through the lookup tables and hands it to
 * Play. Play scales the sound by its category and by ViewGain, which uses screen position and
 * zoom. It then drops the sound if it is too quiet, too soon after its last start, over its cap,
 * or has no file; otherwise it takes a free voice or steals the oldest one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;

namespace Seldera.Client;

public partial class SfxPlayer : Node
{
	/// <summary>
	/// ApplyBus adds this to the dB value of the linear Volume, so Volume 0.5 (about -6.02 dB)
	/// gives a bus level of about -12 dB.
	/// </summary>
	public static float BusVolumeDb = -6f;
	public static float Volume = 1f;
	/// <summary>
	/// Per-category multipliers that Play applies on top of each Sound's own Volume.
	/// </summary>
	public static float FireVolume = 0.55f, LaunchVolume = 0.6f, ImpactVolume = 0.75f, DestroyVolume = 1f;
	/// <summary>Polyphony cap. Round volleys can produce several hits in one
	/// combat batch; too few voices would rotate out the still-playing hit.</summary>
	public static int Voices = 24;
	/// <summary>
	/// ViewGain tuning, measured in normalized screen distance: full gain inside InnerRadius,
	/// EdgeGain at the edge (r = 1), and silence OffscreenFade beyond the edge.
	/// </summary>
	public static float InnerRadius = 0.3f, EdgeGain = 0.35f, OffscreenFade = 0.45f;
	public static float ZoomedOutGain = 0.45f;
	/// <summary>
	/// Sounds whose final gain is below this are skipped without taking a voice.
	/// </summary>
	public static float MinGain = 0.03f;
	public static bool Muted, LogPlays;

	private GameSession _session = null!;
	private CameraRig _rig = null!;
	/// <summary>
	/// Missing files are cached as null, so the load attempt and the warning happen once per file.
	/// </summary>
	private readonly Dictionary<string, AudioStream?> _streams = new();
	private readonly List<Voice> _voices = new();
	/// <summary>
	/// Sound is a record, so its equality is by value. Two Sound instances with identical fields
	/// share one gap timer here and count toward one cap.
	/// </summary>
	private readonly Dictionary<Sound, double> _lastStart = new();
	private readonly Random _rng = new();
	private int _bus;

	/// <summary>
	/// Cap is the most voices of this sound that may play at once. MinGap is the minimum number of
	/// seconds between starts. PitchJitter is the random plus-or-minus fraction applied to pitch.
	/// </summary>
	public sealed record Sound(string File, float Volume = 1f, int Cap = 3, float MinGap = .05f,
		float PitchJitter = .07f, float Pitch = 1f);

	private sealed class Voice
	{
		/// <summary>
		/// The pooled player, plus the Sound it last played and its start time; Play uses the start
		/// time to pick the oldest voice to steal.
		/// </summary>
		public required AudioStreamPlayer Player;
		public Sound Sound = null!;
		public double StartedAt;
	}

	/// <summary>
	/// Keyed by ShotEvent.Visual for shots that do not come from flyer types.
	/// </summary>
	public static readonly Dictionary<string, Sound> FireSounds = new()
	{
		["picket_turret"] = new("picket_fire", .45f, MinGap: .07f), ["crossrail"] = new("crossrail_fire", .6f),
		["gale_repeater"] = new("gale_fire", .5f, MinGap: .08f), ["tidewatch_array"] = new("tidewatch_fire", .8f),
		["surge_driver"] = new("surge_fire", .6f, MinGap: .08f),
		// Longer attacks need a wider gap before they can play again.
		["cinderfan"] = new("cinderfan_fire", .75f, Cap: 2, MinGap: .15f),
		["pyrelance"] = new("pyrelance_fire", 1f, Cap: 2, MinGap: .2f, PitchJitter: .05f),
		["crossfault"] = new("crossfault_fire", .8f), ["crossfault:split"] = new("crossfault_split", .45f, Cap: 2, MinGap: .06f),
		["shockbore"] = new("shockbore_fire", .85f, Cap: 2, MinGap: .15f),
	};
	public static readonly Dictionary<string, Sound> LaunchSounds = new()
	{
		["skimmer"] = new("skimmer_launch", .5f, Cap: 2, MinGap: .2f),
		["stormray"] = new("stormray_launch", .7f, Cap: 2, MinGap: .2f),
		["ashwing"] = new("ashwing_launch", .7f, Cap: 2, MinGap: .2f),
	};
	public static readonly Dictionary<string, Sound> FlyerAttackSounds = new()
	{
		["skimmer"] = new("skimmer_shot", .35f, MinGap: .08f), ["stormray"] = new("lightning", .6f, 3, .1f, .12f),
	};
	public static readonly Dictionary<string, Sound> ImpactSounds = new()
	{
		["pyrelance"] = new("pyrelance_impact", 1f, Cap: 2, MinGap: .15f),
		["ashwing"] = new("ashwing_bomb", .9f, Cap: 2, MinGap: .25f),
		["crossfault"] = new("crossfault_impact", .7f),
		["crossfault:split"] = new("crossfault_impact", .35f, Cap: 2, MinGap: .08f, Pitch: 1.4f),
		["tidewatch_array"] = new("tidewatch_impact", .6f),
	};
	public static Sound Blocked = new("block", .45f, MinGap: .06f, PitchJitter: .1f);
	public static Sound Immune = new("block", .35f, 2, MinGap: .08f, PitchJitter: .07f, Pitch: 1.35f);
	public static Sound DestroySmall = new("destroy_small", .85f, 4, .05f);
	public static Sound DestroyLarge = new("destroy_large", 1f, 2, .1f);
	public static Sound DestroyCore = new("destroy_core", 1f, 1, 1f, .02f);
	public static Sound FlyerDown = new("flyer_down", .5f, MinGap: .06f);
	/// <summary>
	/// Positional arguments: cap 1, a 2 second minimum gap, and no pitch jitter.
	/// </summary>
	public static Sound CoreAlert = new("core_alert", .8f, 1, 2f, 0f);
	/// <summary>
	/// Reuses the flyer_down file at pitch 1.8, with no jitter.
	/// </summary>
	public static Sound Marker = new("flyer_down", .5f, 1, .3f, 0f, 1.8f);

	enum Category { Fire, Launch, Impact, Destroy }

	public void Init(GameSession session, CameraRig rig)
	{
		_session = session; _rig = rig;
		session.EventsReceived += OnEvents;
	}

	public override void _Ready()
	{
		_bus = AudioServer.GetBusIndex("Sfx");
		if (_bus < 0)
		{
			AudioServer.AddBus();
			// AddBus appends the new bus at the end, so its index is BusCount - 1.
			_bus = AudioServer.BusCount - 1;
			AudioServer.SetBusName(_bus, "Sfx");
			AudioServer.SetBusSend(_bus, "Master");
		}
		ApplyBus();
		// Voices is read only here, so changing it later does not resize the pool.
		for (int i = 0; i < Voices; i++)
		{
			var p = new AudioStreamPlayer { Bus = "Sfx" };
			AddChild(p);
			_voices.Add(new Voice { Player = p });
		}
	}

	public static void ApplyBus()
	{
		int bus = AudioServer.GetBusIndex("Sfx");
		if (bus < 0) return;
		// The Max keeps the logarithm finite at zero volume. At or below .001 the bus is muted
		// instead.
		AudioServer.SetBusVolumeDb(bus, BusVolumeDb
			+ Mathf.LinearToDb(Mathf.Max(Volume, .001f)));
		AudioServer.SetBusMute(bus, Muted || Volume <= .001f);
	}

	/// <summary>M toggles mute from anywhere (settings menu included). Saved
	/// so the choice sticks across matches and sessions.</summary>
	public static void ToggleMute()
	{
		Muted = !Muted;
		ApplyBus();
		GameSettings.SfxMuted = Muted;
		GameSettings.Save();
	}

	public override void _UnhandledInput(InputEvent e)
	{
		// Echo repeats are ignored, so holding M toggles mute only once.
		if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.M)
		{
			ToggleMute();
			GetViewport().SetInputAsHandled();
		}
	}

	void OnEvents(IReadOnlyList<SimEvent> events)
	{
		if (!_session.HasMatch) return;
		var w = _session.World;
		foreach (var ev in events)
		{
			switch (ev)
			{
				case ShotEvent s:
					var from = Ground(s.From, .9f);
					// Flyer launches (structure-sourced) vs flyer attacks.
					if (w.Data.Flyers.ContainsKey(s.Visual))
					{
						// The visual names a flyer type. When the source is a structure, the shot
						// counts as a launch; otherwise it is the flyer's own attack.
						bool launch = w.GetStructure(s.SourceId) != null;
						if ((launch ? LaunchSounds : FlyerAttackSounds).TryGetValue(s.Visual, out var sound))
							Play(sound, launch ? Category.Launch : Category.Fire, from);
					}
					else if (FireSounds.TryGetValue(s.Visual, out var f))
						Play(f, Category.Fire, from);
					break;
				// Impacts on flyers make no sound. Immune takes priority over a visual-specific
				// impact sound, and Blocked plays only when neither applies.
				case ImpactEvent i when !i.OnFlyer:
					var at = Ground(i.Pos, .9f);
					if (i.Immune) Play(Immune, Category.Impact, at);
					else if (ImpactSounds.TryGetValue(i.Visual, out var imp))
						Play(imp, Category.Impact, at);
					else if (i.Blocked) Play(Blocked, Category.Impact, at);
					break;
				case StructureDestroyedEvent d:
					// Center of a Size-by-Size footprint whose corner is at X, Y. Size 9 or more
					// uses the core sound, 5 to 8 the large one, and smaller the small one. Sizes
					// of 2 or less play at pitch 1.2.
					var center = new Vector3(d.X + d.Size * .5f, .5f, d.Y + d.Size * .5f);
					Play(d.Size >= 9 ? DestroyCore : d.Size >= 5 ? DestroyLarge : DestroySmall,
						Category.Destroy, center, d.Size <= 2 ? 1.2f : 1f);
					break;
				case FlyerDestroyedEvent fd when fd.ShotDown:
					// Flyers are placed at height 3 rather than the ground height of .9.
					Play(FlyerDown, Category.Destroy, Ground(fd.Pos, 3f));
					break;
			}
		}
	}

	static Vector3 Ground(V2 p, float y = .9f) => new((float)p.X, y, (float)p.Y);

	/// <summary>
	/// Interface cues bypass view gain but still go through DestroyVolume, the gap check and the
	/// cap.
	/// </summary>
	public void PlayCoreAlert() => Play(CoreAlert, Category.Destroy, Vector3.Zero, 1f, true);
	public void PlayMarker() => Play(Marker, Category.Destroy, Vector3.Zero, 1f, true);

	void Play(Sound s, Category cat, Vector3 pos, float pitch = 1f, bool ignoreView = false)
	{
		// Example: picket_turret gives .45 * FireVolume .55 = .2475 before view gain.
		float channelVolume = s.Volume * (cat switch
		{
			Category.Fire => FireVolume, Category.Launch => LaunchVolume,
			Category.Impact => ImpactVolume, _ => DestroyVolume,
		});
		float gain = ignoreView ? channelVolume : channelVolume * ViewGain(pos);
		if (gain < MinGain) return;
		double now = Time.GetTicksMsec() / 1000d;
		// These checks come after the gain check, so a sound too quiet to hear does not reset its
		// gap timer.
		if (_lastStart.TryGetValue(s, out double last) && now - last < s.MinGap) return;
		if (_voices.Count(v => v.Sound == s && v.Player.Playing) >= s.Cap) return;
		if (Stream(s.File) is not { } stream) return;
		// When every voice is busy, the oldest start is cut off. voice is null only if the pool is
		// empty, as before _Ready.
		var voice = _voices.FirstOrDefault(v => !v.Player.Playing)
			?? _voices.MinBy(v => v.StartedAt);
		if (voice == null) return;
		voice.Sound = s; voice.StartedAt = now; _lastStart[s] = now;
		voice.Player.Stream = stream;
		voice.Player.VolumeDb = Mathf.LinearToDb(gain);
		// The jitter is uniform within ±PitchJitter, so the defaults give a pitch between .93 and
		// 1.07. The scale never goes below .1.
		voice.Player.PitchScale = Mathf.Max(.1f,
			s.Pitch * pitch * (1f + (float)(_rng.NextDouble() * 2 - 1) * s.PitchJitter));
		voice.Player.Play();
		if (LogPlays) GD.Print($"sfx {s.File} gain {gain:0.00} pitch {voice.Player.PitchScale:0.00}");
	}

	/// <summary>Gain from where the event happens on screen: full in the
	/// inner part of the viewport, then linearly down to EdgeGain at the
	/// screen edge, fading to silence over OffscreenFade past it. Zooming
	/// out then scales that by up to ZoomedOutGain.</summary>
	float ViewGain(Vector3 pos)
	{
		var cam = _rig?.Camera;
		// Returns 0 for a missing camera or a point behind it; 0 is below MinGain, so Play skips
		// the sound.
		if (cam == null || !cam.IsInsideTree() || cam.IsPositionBehind(pos)) return 0f;
		var size = cam.GetViewport().GetVisibleRect().Size;
		// Empty/unsized viewport (headless): estimate from the camera fov.
		Vector2 ndc;
		// ndc is 0 at the screen center and 1 at the middle of an edge. Corners reach about 1.41,
		// so they fall in the offscreen fade.
		if (size.X >= 64 && size.Y >= 64)
		{
			var px = cam.UnprojectPosition(pos);
			ndc = new Vector2((px.X - size.X * .5f) / (size.X * .5f),
				(px.Y - size.Y * .5f) / (size.Y * .5f));
		}
		else
		{
			// Half the visible ground height, worked out from rig distance, field of view and
			// pitch. Width is then taken as 16:9.
			float halfH = _rig.Distance * Mathf.Tan(Mathf.DegToRad(cam.Fov * .5f))
				/ Mathf.Sin(Mathf.DegToRad(CameraRig.PitchDegrees));
			var rel = new Vector2(pos.X, pos.Z) - _rig.Focus;
			ndc = new Vector2(rel.X / (halfH * 16f / 9f), rel.Y / halfH);
		}
		float r = ndc.Length();
		// With the defaults, r = .65 gives a lerp fraction of .35 / .7 = .5, so gain is .675. At r
		// = 1.2 the gain is .35 * (1 - .2 / .45), about .19.
		float gain = r <= InnerRadius ? 1f
			: r <= 1f ? Mathf.Lerp(1f, EdgeGain, (r - InnerRadius) / (1f - InnerRadius))
			// Offscreen only: keep a sliver of sound just past a pan edge.
			: EdgeGain * Mathf.Max(0f, 1f - (r - 1f) / OffscreenFade);
		// Zoomed out, cut the whole gain by ZoomedOutGain, ramped over the
		// camera distance from 14 to 170.
		float m = Mathf.Clamp((_rig.Distance - CameraRig.MinDistance) / (CameraRig.MaxDistance - CameraRig.MinDistance), 0f, 1f);
		// m is 0 at MinDistance and 1 at MaxDistance, so full zoom-out multiplies the gain by
		// ZoomedOutGain.
		return gain * Mathf.Lerp(1f, ZoomedOutGain, m);
	}

	AudioStream? Stream(string file)
	{
		if (_streams.TryGetValue(file, out var s)) return s;
		string path = "res://assets/sfx/" + file + ".wav";
		s = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
		if (s == null) GD.PushWarning("Missing sound " + path + " (run tools/audio/make_sfx.py)");
		_streams[file] = s;
		return s;
	}

	/// <summary>
	/// Plays the listed sounds in order, gap seconds apart and ignoring view. Each play still
	/// passes through the cap, gap and missing-file checks.
	/// </summary>
	public async void PlayAllTest(float gap = .9f)
	{
		var all = FireSounds.Values.Select(s => (s, Category.Fire))
			.Concat(LaunchSounds.Values.Select(s => (s, Category.Launch)))
			.Concat(FlyerAttackSounds.Values.Select(s => (s, Category.Fire)))
			.Concat(ImpactSounds.Values.Select(s => (s, Category.Impact)))
			.Concat(new[] { (Blocked, Category.Impact), (FlyerDown, Category.Destroy),
				(DestroySmall, Category.Destroy), (DestroyLarge, Category.Destroy),
				(DestroyCore, Category.Destroy), (CoreAlert, Category.Destroy),
				(Marker, Category.Destroy) })
			.ToList();
		foreach (var (s, cat) in all)
		{
			GD.Print("sfx-test: " + s.File);
			Play(s, cat, Vector3.Zero, ignoreView: true);
			await ToSignal(GetTree().CreateTimer(gap), SceneTreeTimer.SignalName.Timeout);
		}
	}
}
