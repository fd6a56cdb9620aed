/*
 * Builds the campaign screen in Godot. The left side is a scrolling list of sections with contract
 * buttons and chain cards, and the right side is a briefing panel. Two hidden overlays sit on top:
 * a profile switcher and a replay of pending intermissions. ShowWith is the entry point: it
 * settles which mission is selected, then Rebuild redraws the sections and finally Brief. Clicks
 * set either _selectedOffer or _selected and redraw. Profile edits go through Campaigns and then
 * ProfilesChanged, which clears the selection and re-runs ShowWith. _Ready must run first, because
 * it creates every container these methods fill. _Process drives the intermission player frame by
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Seldera.Sim;
using Seldera.Sim.Scenarios;

namespace Seldera.Client;

/// <summary>The campaign screen: operator profiles, contract enquiries and mission chains with
/// their briefings.</summary>
public partial class CampaignScreen : Control
{
	/// <summary>
	/// Outline colour for panels and for chain cards whose chain is not open.
	/// </summary>
	static readonly Color Border = new("2c3540");
	/// <summary>
	/// Colour for chains that list no elements.
	/// </summary>
	static readonly Color Tutorial = new("8fb8d0");

	/// <summary>
	/// Getter supplied by Init and called each time Brief lists forces, so Init must run before any
	/// mission briefing is drawn.
	/// </summary>
	Func<GameData> _data;
	/// <summary>
	/// _sections holds the left list and _brief the right panel; both are cleared and refilled on
	/// every redraw.
	/// </summary>
	VBoxContainer _sections, _brief;
	Label _progress;
	Button _profile;
	Control _profilesLayer;          // operator profiles: the switcher
	VBoxContainer _profileList;
	/// <summary>
	/// One dialog is shared by every Delete button. Each button replaces _onConfirm just before
	/// popping it up, so confirming always acts on the profile last asked about.
	/// </summary>
	ConfirmationDialog _confirm;
	Action _onConfirm;
	/// <summary>
	/// ShowProfiles and ProfilesChanged reset this, so the switcher never reopens with a row still
	/// in edit mode.
	/// </summary>
	int _editing;                    // slot being edited, 0 for none
	/// <summary>
	/// Mission id the briefing shows when no contract offer is selected.
	/// </summary>
	string _selected;
	/// <summary>
	/// When set, this takes priority over _selected in Brief. ShowWith and any mission click clear
	/// it.
	/// </summary>
	CampaignContractOffer _selectedOffer;

	Control _recoveryLayer;
	Label _recoveryHeading;
	Label _recoveryText;
	Button _recoveryAdvance;
	/// <summary>
	/// Replaced on every RecoverIntermissions call; _Process and key input do nothing while it is
	/// null.
	/// </summary>
	ScenarioCommsPlayer _recoveryPlayer;
	CommsPortrait _recoveryPortrait;

	/// <summary>Raised with a mission id when the player starts that mission.</summary>
	public event Action<string> MissionRequested;
	public event Action BackRequested;

	/// <summary>
	/// Must be called before the screen briefs a mission, since Brief invokes the getter without a
	/// null check.
	/// </summary>
	public void Init(Func<GameData> data) => _data = data;

	/// <summary>
	/// Builds the fixed layout once: background, margins, a header row and a body split into the
	/// scrolling section list and the brief panel. The overlays are built last, so as later
	/// children they draw above the body.
	/// </summary>
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Theme = Ui.BuildTheme();
		var background = new ColorRect { Color = new Color("0b0f13") };
		background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(background);
		var margin = new MarginContainer();
		margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Every side gets the same 28-pixel margin.
		foreach (var side in new[] { "left", "right", "top", "bottom" })
			margin.AddThemeConstantOverride("margin_" + side, 28);
		AddChild(margin);
		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 14);
		margin.AddChild(root);

		var header = new HBoxContainer();
		header.AddThemeConstantOverride("separation", 16);
		header.AddChild(Ui.Button("‹ Main menu", () => BackRequested?.Invoke(), 13));
		header.AddChild(Ui.Label("CAMPAIGN", 26, Palette.Flux));
		// Left blank here; Rebuild writes the profile name into it.
		_profile = Ui.Button("", () => ShowProfiles(true), 13);
		_profile.TooltipText = "Operator profiles: switch, start a new campaign, rename or delete. "
			+ "Progress saves automatically after every mission.";
		header.AddChild(_profile);
		// An expanding spacer pushes the progress label to the right edge of the header.
		header.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
		_progress = Ui.Label("", 13, Palette.TextDim);
		_progress.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		header.AddChild(_progress);
		root.AddChild(header);

		var body = new HBoxContainer
		{
			SizeFlagsVertical = SizeFlags.ExpandFill,
		};
		body.AddThemeConstantOverride("separation", 18);
		root.AddChild(body);
		// With horizontal scrolling disabled, the flow containers inside wrap to the visible width
		// instead of scrolling sideways.
		var scroll = new ScrollContainer
		{
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
		};
		_sections = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		_sections.AddThemeConstantOverride("separation", 10);
		scroll.AddChild(_sections);
		body.AddChild(scroll);

		var panel = new PanelContainer
		{
			CustomMinimumSize = new Vector2(380, 0),
		};
		panel.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, Border, 8, 1, 18));
		_brief = new VBoxContainer();
		_brief.AddThemeConstantOverride("separation", 8);
		panel.AddChild(_brief);
		body.AddChild(panel);

		// Both overlays are added after the body, and the recovery layer after the profiles layer,
		// so the recovery layer draws on top of everything.
		BuildProfiles();
		BuildIntermissionRecovery();
	}

	/// <summary>
	/// Builds the profile overlay: a dimming rect behind a centred panel whose rows RebuildProfiles
	/// fills. It also builds the shared delete confirmation.
	/// </summary>
	void BuildProfiles()
	{
		_profilesLayer = new Control { Visible = false };
		_profilesLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_profilesLayer);
		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f) };
		dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Any mouse press on the dimmed area closes the switcher. An unsaved edit is dropped,
		// because ShowProfiles clears _editing.
		dim.GuiInput += e =>
		{
			if (e is InputEventMouseButton { Pressed: true }) ShowProfiles(false);
		};
		_profilesLayer.AddChild(dim);
		// Ignore lets clicks outside the centred box fall through to the dim rect beneath, which
		// is what makes click-outside-to-close work.
		var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_profilesLayer.AddChild(center);
		var box = new PanelContainer { CustomMinimumSize = new Vector2(560, 0) };
		box.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, Border, 8, 1, 20));
		center.AddChild(box);
		_profileList = new VBoxContainer();
		_profileList.AddThemeConstantOverride("separation", 10);
		box.AddChild(_profileList);

		_confirm = new ConfirmationDialog { Title = "Delete profile" };
		_confirm.OkButtonText = "Delete";
		_confirm.DialogAutowrap = true;
		_confirm.MinSize = new Vector2I(400, 120);
		// Runs whatever action the last Delete button stored.
		_confirm.Confirmed += () => _onConfirm?.Invoke();
		AddChild(_confirm);
	}

	/// <summary>Opens the profile switcher.</summary>
	public void OpenProfiles() => ShowProfiles(true);

	/// <summary>
	/// Every open or close drops edit mode; the rows are only rebuilt when showing.
	/// </summary>
	void ShowProfiles(bool show)
	{
		_editing = 0;
		_profilesLayer.Visible = show;
		if (show) RebuildProfiles();
	}

	/// <summary>
	/// Redraws every slot from Campaigns.Profiles on each call. A row takes one of three forms: an
	/// editor for the slot matching _editing, an empty slot with New campaign, or an existing
	/// profile with Use, Rename and Delete.
	/// </summary>
	void RebuildProfiles()
	{
		Ui.Clear(_profileList);
		_profileList.AddChild(Ui.Label("OPERATOR PROFILES", 18, Palette.Flux));
		_profileList.AddChild(Ui.Label("Each profile is its own campaign. Progress saves automatically after every mission.", 12, Palette.TextDim, wrap: true));
		var total = Campaigns.Manifest.MissionIds.Count();
		var inUse = Campaigns.Slot;
		foreach (var profile in Campaigns.Profiles())
		{
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 8);
			_profileList.AddChild(row);
			row.AddChild(Ui.Label($"{profile.Slot}.", 14, Palette.TextDim));

			// The same editor serves both renaming an existing profile and creating one in an
			// empty slot.
			if (_editing == profile.Slot)
			{
				var name = new LineEdit
				{
					Text = profile.Exists ? profile.Name : "",
					PlaceholderText = "Operator",
					MaxLength = Campaigns.NameLength,
					SizeFlagsHorizontal = SizeFlags.ExpandFill,
				};
				// Veteran can only be chosen when the profile is created; an existing profile
				// keeps its setting, so the toggle is hidden.
				var veteran = new CheckButton { Text = "Veteran", Visible = !profile.Exists };
				veteran.TooltipText = "Opponents play one AI level stronger and earn 20% more Flux. Set for good when the campaign starts.";
				// Pressing Enter in the field and the Save/Start button both end here.
				// ProfilesChanged then refreshes both the switcher and the screen behind it.
				void Save()
				{
					if (profile.Exists) Campaigns.RenameProfile(profile.Slot, name.Text);
					else Campaigns.CreateProfile(profile.Slot, name.Text, veteran.ButtonPressed);
					ProfilesChanged();
				}
				name.TextSubmitted += _ => Save();
				row.AddChild(name);
				row.AddChild(veteran);
				row.AddChild(Ui.Button(profile.Exists ? "Save" : "Start", Save, 13));
				row.AddChild(Ui.Button("Cancel", () => { _editing = 0; RebuildProfiles(); }, 13));
				// Focus is requested deferred, so it lands after the current rebuild has finished.
				name.CallDeferred(Control.MethodName.GrabFocus);
			}
			else if (!profile.Exists)
			{
				var empty = Ui.Label("Empty", 14, Palette.TextDim);
				empty.SizeFlagsHorizontal = SizeFlags.ExpandFill;
				row.AddChild(empty);
				var slot = profile.Slot;
				row.AddChild(Ui.Button("New campaign", () => { _editing = slot; RebuildProfiles(); }, 13));
			}
			else
			{
				var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
				info.AddChild(Ui.Label(profile.Name + (profile.Slot == inUse ? "  (in use)" : ""),
					15, profile.Slot == inUse ? Palette.Flux : Palette.Text));
				// LastPlayed is cut to at most its first 16 characters. A 25-character value shows
				// its first 16; a shorter one is shown whole, and an empty one adds nothing.
				info.AddChild(Ui.Label((profile.Veteran ? "Veteran · " : "") + $"{profile.Completed} of {total} missions"
					+ (profile.LastPlayed.Length > 0 ? " · last played " + profile.LastPlayed[..Math.Min(16, profile.LastPlayed.Length)] : ""),
					11, Palette.TextDim));
				row.AddChild(info);
				// The current slot's button reads "In use" and is disabled, so switching only
				// happens to another profile.
				var use = Ui.Button(profile.Slot == inUse ? "In use" : "Use", () =>
				{
					Campaigns.SwitchProfile(profile.Slot);
					ProfilesChanged();
				}, 13);
				use.Disabled = profile.Slot == inUse;
				row.AddChild(use);
				row.AddChild(Ui.Button("Rename", () => { _editing = profile.Slot; RebuildProfiles(); }, 13));
				row.AddChild(Ui.Button("Delete", () =>
				{
					// The text and the action are both set before the dialog pops up, so they
					// always describe the same profile.
					_confirm.DialogText = $"Delete \"{profile.Name}\"? Its campaign progress ({profile.Completed} of {total} missions) is lost for good.";
					_onConfirm = () => { Campaigns.DeleteProfile(profile.Slot); ProfilesChanged(); };
					_confirm.PopupCentered();
				}, 13));
			}
		}
		// After all rows exist, every row button is centred vertically. Otherwise buttons would
		// stretch to the height of a two-line info column.
		foreach (var button in _profileList.GetChildren().OfType<HBoxContainer>()
			.SelectMany(r => r.GetChildren().OfType<Button>()))
			button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		var close = Ui.Button("Close", () => ShowProfiles(false), 14);
		close.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
		_profileList.AddChild(close);
	}

	/// <summary>
	/// Clearing _selected makes ShowWith pick the new profile's own next mission instead of keeping
	/// the old one. The switcher is rebuilt afterwards, so it reflects the changed state.
	/// </summary>
	void ProfilesChanged()
	{
		_editing = 0;
		_selected = null;
		ShowWith();                     // each profile opens on its own next mission
		RebuildProfiles();
	}

	/// <summary>Shows the screen. <paramref name="select"/> names a mission to open on; otherwise
	/// the screen keeps its selection or opens on the first open mission not yet completed.</summary>
	public void ShowWith(string select = null)
	{
		_selectedOffer = null;
		Visible = true;
		var manifest = Campaigns.Manifest;
		var done = Campaigns.CompletedSet();
		// A requested id is honoured only if the manifest knows it; otherwise the current
		// selection stays.
		if (select != null && manifest.Mission(select) != null)
			_selected = select;
		// Falls back to the first mission that is neither completed nor locked. For example, with
		// ids a, b, c, a done and b open, it picks b. If none qualifies, it picks the manifest's
		// first mission.
		_selected ??= manifest.MissionIds
			.FirstOrDefault(id => !done.Contains(id) && manifest.IsOpen(id, done))
			?? manifest.MissionIds.First();
		Rebuild(done);
		// With no profile yet, open the switcher to start one.
		if (!Campaigns.HasProfile && !_profilesLayer.Visible) ShowProfiles(true);
		// Checked on every show, so intermissions left unacknowledged for the current profile are
		// replayed before play continues.
		RecoverIntermissions();
	}

	/// <summary>Opens a section on its first contract offer.</summary>
	public void ShowSection(string id)
	{
		// An unknown id leaves no offer selected, so Brief falls back to the selected mission.
		// This does not change Visible.
		var section = Campaigns.Manifest.Sections.FirstOrDefault(s => s.Id == id);
		_selectedOffer = section?.Offers.FirstOrDefault();
		Rebuild(Campaigns.CompletedSet());
	}

	/// <summary>
	/// The single completed-set snapshot passed in is shared by the progress text, every chain card
	/// and the brief, so all of them agree.
	/// </summary>
	void Rebuild(HashSet<string> done)
	{
		Ui.Clear(_sections);
		var manifest = Campaigns.Manifest;
		_progress.Text = $"{done.Count} of {manifest.MissionIds.Count()} missions complete";
		_profile.Text = Campaigns.HasProfile
			? "Profile: " + Campaigns.Callsign + (Campaigns.Veteran ? " (Veteran)" : "") + "  ▾"
			: "No profile: start a campaign  ▾";
		foreach (var section in manifest.Sections)
		{
			_sections.AddChild(Ui.Header(section.Title));
			if (section.Summary.Length > 0)
				_sections.AddChild(Ui.Label(section.Summary, 12, Palette.TextDim, wrap: true));
			if (section.Offers.Count > 0)
			{
				var contracts = new HFlowContainer();
				contracts.AddThemeConstantOverride("h_separation", 8);
				contracts.AddThemeConstantOverride("v_separation", 8);
				foreach (var contract in section.Offers)
				{
					// A contract click redraws only the brief, because selecting an offer changes
					// nothing on the cards.
					var button = Ui.Button($"{contract.Element} · {contract.Employer}", () =>
					{
						_selectedOffer = contract; Brief(done);
					}, 13);
					button.CustomMinimumSize = new Vector2(236, 42);
					button.AddThemeColorOverride("font_color", Palette.ElementColor(contract.Element));
					contracts.AddChild(button);
				}
				_sections.AddChild(contracts);
			}
			// A section without chains shows "No missions yet." only if it has no offers either;
			// continue skips the empty chain grid.
			if (section.Chains.Count == 0)
			{
				if (section.Offers.Count == 0)
					_sections.AddChild(Ui.Label("No missions yet.", 12, Palette.TextDim));
				continue;
			}
			var grid = new HFlowContainer();
			grid.AddThemeConstantOverride("h_separation", 12);
			grid.AddThemeConstantOverride("v_separation", 12);
			foreach (var chain in section.Chains)
				grid.AddChild(ChainCard(chain, done));
			_sections.AddChild(grid);
		}
		// The brief is drawn last, after _selected or _selectedOffer has been settled.
		Brief(done);
	}

	/// <summary>No element, one element, or a blend of the first two.</summary>
	static Color ChainColor(CampaignChain chain) => chain.Elements.Count switch
	{
		0 => Tutorial,
		1 => Palette.ElementColor(chain.Elements[0]),
		_ => Palette.ElementColor(chain.Elements[0]).Lerp(
			Palette.ElementColor(chain.Elements[1]), 0.5f),
	};

	/// <summary>
	/// Builds one chain card. Its border takes the chain colour, darkened, only when the chain is
	/// open. Each mission button is marked ✓ done, • open or – locked, and gets a number only in
	/// ordered chains.
	/// </summary>
	Control ChainCard(CampaignChain chain, HashSet<string> done)
	{
		var manifest = Campaigns.Manifest;
		var color = ChainColor(chain);
		var open = manifest.ChainOpen(chain, done);
		var card = new PanelContainer { CustomMinimumSize = new Vector2(236, 0) };
		card.AddThemeStyleboxOverride("panel",
			Ui.Box(Palette.PanelBg, open ? color.Darkened(0.35f) : Border, 6, 1, 10));
		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 5);
		card.AddChild(column);

		var header = new HBoxContainer();
		foreach (var element in chain.Elements)
		{
			var icon = new UnitIcon(22) { Background = false };
			icon.SetElement(element);
			header.AddChild(icon);
		}
		var title = Ui.Label(chain.Title, 14, open ? color : Palette.TextDim);
		title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		header.AddChild(title);
		// Completed missions over chain length; two done in a five-mission chain shows 2/5.
		header.AddChild(Ui.Label($"{chain.Missions.Count(x => done.Contains(x.Id))}/{chain.Missions.Count}",
			12, Palette.TextDim));
		column.AddChild(header);

		for (var i = 0; i < chain.Missions.Count; i++)
		{
			var id = chain.Missions[i].Id;
			var complete = done.Contains(id);
			var isOpen = manifest.IsOpen(id, done);
			var button = Ui.Button((complete ? "✓" : isOpen ? "•" : "–") + "  "
				+ (chain.Ordered ? $"{i + 1}. " : "") + Campaigns.Title(id), () =>
				{
					// Reloads the completed set and redraws everything, so the selection highlight
					// moves to the clicked mission.
					_selectedOffer = null; _selected = id; Rebuild(Campaigns.CompletedSet());
				}, 13);
			button.Alignment = HorizontalAlignment.Left;
			button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			// Locked missions are dimmed but stay clickable, so their brief can show what they
			// still need.
			if (!isOpen) button.Modulate = new Color(1, 1, 1, 0.5f);
			if (id == _selected) button.AddThemeColorOverride("font_color", Palette.Flux);
			// An open mission's tooltip shows its summary; a locked one lists the titles it is
			// waiting for.
			button.TooltipText = isOpen
				? Campaigns.Peek(id).Summary
				: "Locked: needs " + string.Join(", ", manifest.Waiting(id, done, Campaigns.Title));
			column.AddChild(button);
		}
		return card;
	}

	/// <summary>
	/// Draws the offer view when an offer is selected and returns early. Otherwise it draws the
	/// selected mission's details, forces, rewards, lock state and play button.
	/// </summary>
	void Brief(HashSet<string> done)
	{
		Ui.Clear(_brief);
		if (_selectedOffer is { } offer)
		{
			_brief.AddChild(Ui.Label(offer.Element.ToString().ToUpperInvariant() + " / CONTRACT ENQUIRY",
				12, Palette.ElementColor(offer.Element)));
			_brief.AddChild(Ui.Label(offer.Title, 22, Palette.Flux, wrap: true));
			_brief.AddChild(Ui.Label("Client: " + offer.Employer, 14, Palette.Text, wrap: true));
			_brief.AddChild(Ui.Label(offer.Summary, 14, Palette.Text, wrap: true));
			_brief.AddChild(Ui.Label("Registry liaison: Mara Venn", 12, Palette.TextDim));
			_brief.AddChild(Ui.Label("Detailed mission orders pending.", 12, Palette.TextDim));
			return;
		}
		var manifest = Campaigns.Manifest;
		// With nothing selected, or a mission in no chain, only a prompt is shown.
		if (_selected is not { } id || manifest.ChainOf(id) is not { } chain)
		{
			_brief.AddChild(Ui.Label("Choose a mission.", 13, Palette.TextDim));
			return;
		}
		var mission = Campaigns.Peek(id);
		var record = Campaigns.RecordOf(id);
		var isOpen = manifest.IsOpen(id, done);
		var index = chain.Missions.FindIndex(x => x.Id == id);
		_brief.AddChild(Ui.Label(mission.Title, 20, Palette.Flux, wrap: true));
		_brief.AddChild(Ui.Label($"{chain.Title} · mission {index + 1} of {chain.Missions.Count}"
			+ (mission.Duration.Length > 0 ? " · " + mission.Duration : ""), 12, Palette.TextDim, wrap: true));
		_brief.AddChild(Ui.Label(mission.Summary, 13, Palette.Text, wrap: true));
		// Counts optional objectives across all stages; stages with one and two optional
		// objectives give 3.
		var bonusTotal = mission.Stages.Sum(s => s.Objectives.Count(o => o.Optional));
		// The best time appears only when BestSeconds is positive, and the bonus tally only when
		// the mission has bonus objectives.
		if (record.Completed)
			_brief.AddChild(Ui.Label("✓ Completed"
				+ (record.BestSeconds > 0 ? " · best " + Campaigns.Clock(record.BestSeconds) : "")
				+ (bonusTotal > 0 ? $" · bonus objectives {record.Bonuses} of {bonusTotal}" : ""),
				12, Palette.Valid, wrap: true));
		else if (bonusTotal > 0)
			_brief.AddChild(Ui.Label($"{bonusTotal} bonus objective{(bonusTotal == 1 ? "" : "s")}",
				12, Palette.TextDim));

		_brief.AddChild(Ui.Header("Forces"));
		foreach (var line in Forces(mission, _data()))
			_brief.AddChild(Ui.Label(line, 12, Palette.Text, wrap: true));

		var entry = manifest.Mission(id);
		if (entry?.Rewards is { Count: > 0 })
		{
			_brief.AddChild(Ui.Header("Completing it"));
			foreach (var reward in entry.Rewards)
				_brief.AddChild(Ui.Label(reward, 12, Palette.Text, wrap: true));
		}

		if (!isOpen)
			_brief.AddChild(Ui.Label("Locked: needs "
				+ string.Join(", ", manifest.Waiting(id, done, Campaigns.Title)),
				12, Palette.Invalid, wrap: true));

		// An expanding spacer pins the play button to the bottom of the panel.
		_brief.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
		var play = Ui.Button(record.Completed ? "Play again" : "Start mission",
			() => MissionRequested?.Invoke(id), 15);
		// Starting needs both an open mission and an active profile.
		play.Disabled = !isOpen || !Campaigns.HasProfile;
		if (!Campaigns.HasProfile) play.TooltipText = "Start a campaign first (Profile, New campaign).";
		_brief.AddChild(play);
	}

	/// <summary>What a mission actually puts on the board, so the player knows what they are
	/// about to command: their units, their opponents and the elements on offer.</summary>
	public static IEnumerable<string> Forces(ScenarioDefinition d, GameData data)
	{
		// Ids missing from data.Units are dropped from the list.
		string Names(IEnumerable<string> ids) => string.Join(", ",
			ids.Where(data.Units.ContainsKey).Select(u => data.Units[u].Name));

		// True only for known units outside the Core category.
		bool Real(string u) => data.Units.TryGetValue(u, out var def) && def.Category != UnitCategory.Core;

		if (d.AllowedUnits.Count > 0)
		{
			var started = d.AllowedUnits.Where(Real).ToList();
			// If filtering leaves nothing, the whole allowed roster is listed instead; Names still
			// drops unknown ids.
			yield return "Your units: " + Names(started.Count > 0 ? started : d.AllowedUnits);
			if (d.Stages.Any(s => s.UnlockUnits.Count > 0)) yield return "More units join as the mission goes on.";
		}
		else
		{
			if (d.StartingElements.TryGetValue(d.Player, out var elements) && elements.Count > 0)
				yield return "Elements: " + string.Join(" + ", elements);
			else if (d.AllowTechnology)
				yield return "Elements: your choice, in the mission";

			// Matches element grants aimed at the player; a grant with no player counts as the
			// scenario's player.
			bool LockedLater(ScenarioAction a) => a.Kind == ScenarioActionKind.GrantElement
				&& (a.Player ?? d.Player) == d.Player && a.Element.HasValue;

			// The player is limited to one element when the second-element timer is negative, or
			// when their rules cap elements at one.
			var single = d.SecondElementSeconds < 0
				|| (d.PlayerRules.TryGetValue(d.Player, out var rules) && rules.MaxElements == 1);
			// Collects the distinct elements granted later, from triggers and from stage entry
			// actions alike.
			var unlock = d.Triggers.SelectMany(t => t.Actions)
				.Concat(d.Stages.SelectMany(s => s.OnEnter))
				.Where(LockedLater).Select(a => a.Element.Value).Distinct().ToList();
			// Checks run in order and the first match wins: several starting elements, then
			// granted elements, then the single-element limit, then a zero timer. For example, one
			// starting element, no grants and a timer of 0 ends on "Both elements from the start".
			// If none match, no line is yielded.
			if (elements?.Count > 1)
				yield return "Both elements from the start";
			else if (unlock.Count > 0)
				yield return "Authorized during the mission: " + string.Join(" + ", unlock);
			else if (single)
				yield return "Single element";
			else if (d.SecondElementSeconds == 0)
				yield return "Both elements from the start";

			if (d.LockedUnits.Count > 0)
				yield return "Not available: " + Names(d.LockedUnits);
		}

		var playerTeam = d.Setup.Players[d.Player].Team;
		// Foes are agents on a different team from the player; when there are none, the player
		// faces only preplaced defenders.
		var foes = d.Agents.Where(a => d.Setup.Players[a.Player].Team != playerTeam).ToList();
		if (foes.Count == 0)
			yield return "Against: defenders already in place";
		foreach (var foe in foes)
		{
			// The spec is split on colons. For example, "ai:hard:rush" yields "Against: Hard
			// computer (rush)". A spec without a colon is shown whole.
			var parts = foe.Spec.Split(':');
			var level = parts.Length > 1
				? char.ToUpperInvariant(parts[1][0]) + parts[1][1..] : foe.Spec;
			yield return $"Against: {level} computer" + (parts.Length > 2 ? $" ({parts[2]})" : "")
				+ (foe.Elements.Count > 0 ? ", " + string.Join(" + ", foe.Elements) : "");
		}

		// Agents on the player's team are listed by their setup name.
		foreach (var ally in d.Agents.Where(a => d.Setup.Players[a.Player].Team == playerTeam))
			yield return "Ally: " + d.Setup.Players[ally.Player].Name;
	}

	/// <summary>
	/// Builds the intermission overlay. Unlike the profile overlay, its dim rect does not close it;
	/// only Continue or Enter advance the dialogue.
	/// </summary>
	void BuildIntermissionRecovery()
	{
		_recoveryLayer = new Control { Visible = false };
		_recoveryLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		AddChild(_recoveryLayer);
		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.75f) };
		dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_recoveryLayer.AddChild(dim);
		var center = new CenterContainer();
		center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_recoveryLayer.AddChild(center);
		var box = new PanelContainer { CustomMinimumSize = new Vector2(580, 0) };
		box.AddThemeStyleboxOverride("panel", Ui.Box(Palette.PanelBg, Border, 8, 1, 20));
		center.AddChild(box);
		var column = new VBoxContainer();
		column.AddThemeConstantOverride("separation", 12);
		box.AddChild(column);
		column.AddChild(Ui.Label("FIELD REVIEW", 18, Palette.Flux));
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 16);
		column.AddChild(row);
		_recoveryPortrait = new CommsPortrait();
		row.AddChild(_recoveryPortrait);
		var textColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		row.AddChild(textColumn);
		_recoveryHeading = Ui.Label("");
		textColumn.AddChild(_recoveryHeading);
		// A minimum height keeps the box from resizing as text is revealed.
		_recoveryText = Ui.Label("", 15, null, wrap: true);
		_recoveryText.CustomMinimumSize = new Vector2(0, 90);
		textColumn.AddChild(_recoveryText);
		// Calls Advance on whichever player is current when pressed.
		_recoveryAdvance = Ui.Button("Continue", () => _recoveryPlayer?.Advance(), 13);
		column.AddChild(_recoveryAdvance);
	}

	/// <summary>Plays the intermissions still waiting to be acknowledged for this profile.</summary>
	void RecoverIntermissions()
	{
		// Each call builds a fresh player from the current profile's completed set, callsign,
		// manifest and flags.
		_recoveryPlayer = new ScenarioCommsPlayer(new ScenarioPresentation(), Campaigns.CompletedSet(),
			Campaigns.Callsign, Campaigns.Manifest, null, Campaigns.Flags());
		// Acknowledgements and flag changes are written back through Campaigns as the player
		// raises them.
		_recoveryPlayer.IntermissionCompleted += Campaigns.AcknowledgeIntermission;
		_recoveryPlayer.FlagSet += Campaigns.SetFlag;
		_recoveryPlayer.BeginIntermissions(0, Campaigns.PendingIntermissions());
		// The overlay shows only if the player reports pending dialogue after being given the
		// pending list.
		_recoveryLayer.Visible = _recoveryPlayer.DebriefPending;
	}

	/// <summary>
	/// While visible, each frame advances the player and syncs the overlay's visibility. It then
	/// copies the current line's speaker, portrait, text and revealed-character count into the
	/// overlay.
	/// </summary>
	public override void _Process(double delta)
	{
		if (!Visible || _recoveryPlayer is null) return;
		_recoveryPlayer.Update(delta);
		_recoveryLayer.Visible = _recoveryPlayer.DebriefPending;
		var intermission = _recoveryPlayer.Line;
		// With no current line, the labels keep their last content.
		if (intermission is null) return;
		var speaker = _recoveryPlayer.Characters[intermission.Speaker];
		_recoveryHeading.Text = speaker.Name;
		// A speaker colour that fails to parse falls back to Palette.Flux.
		_recoveryPortrait.SetSpeaker(intermission.Speaker, speaker.Name,
			Color.FromString(speaker.Color, Palette.Flux), intermission.Expression);
		_recoveryText.Text = intermission.Text;
		_recoveryText.VisibleCharacters = _recoveryPlayer.VisibleCharacters;
		// While text is still revealing, the button reads "Reveal text"; the same Advance call
		// serves both labels.
		_recoveryAdvance.Text = _recoveryPlayer.Revealing ? "Reveal text" : "Continue";
	}

	public override void _UnhandledKeyInput(InputEvent e)
	{
		// Enter or keypad Enter advances the dialogue only while it is pending; key repeats are
		// ignored.
		if (Visible && _recoveryPlayer?.DebriefPending == true
			&& e is InputEventKey { Pressed: true, Echo: false } key
			&& key.Keycode is Key.Enter or Key.KpEnter)
		{
			_recoveryPlayer.Advance();
			// Marks the key as handled, so no other node also reacts to it.
			GetViewport().SetInputAsHandled();
		}
	}
}
