using Godot;
using Seldera.Sim;

namespace Seldera.Client;

/// <summary>A loadout slot. Drag one tile onto another within a set to reorder.</summary>
public partial class LayoutTile : PanelContainer
{
    private static readonly StyleBoxFlat Normal = Ui.Box(new Color("1a2129"), new Color("33404c"), 4, 1, 5);
    private static readonly StyleBoxFlat Picked = Ui.Box(new Color("23303b"), Palette.Flux, 4, 2, 5);

    private readonly SettingsScreen _owner;

    private readonly UnitDef _def;

    public string Set { get; }
    public int Index { get; }

    /// <summary>
    /// Godot needs a parameterless constructor to create the node itself; with a null def the tile
    /// returns early and builds no children.
    /// </summary>
    public LayoutTile() : this(null!, "", 0, null!) { }

    public LayoutTile(SettingsScreen owner, string set, int index, UnitDef def)
    {
        _owner = owner;
        Set = set;
        Index = index;
        _def = def;
        if (def == null) return;

        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        CustomMinimumSize = new Vector2(0, 40);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        AddThemeStyleboxOverride("panel", Normal);

        // Children ignore the mouse so clicks and drags land on the tile itself.
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        var icon = new UnitIcon(28) { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        icon.SetUnit(def, Palette.Player(0));
        row.AddChild(icon);

        var name = Ui.Label(def.Name, 13);
        name.MouseFilter = MouseFilterEnum.Ignore;
        name.ClipText = true;
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(name);
        AddChild(row);

        // Full name on hover, so a long one doesn't have to be clipped away.
        TooltipText = def.Name;
    }

    /// <summary>Marks the tile as picked (selected for a swap) or back to idle.</summary>
    public void SetPicked(bool on) => AddThemeStyleboxOverride("panel", on ? Picked : Normal);

    // Left-click selects this tile for a swap. It completes on button-release
    // over the tile, so a left-drag never counts as a click.
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
        {
            _owner.Clicked(this);
            AcceptEvent();
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        var preview = Ui.Label(_def.Name, 13, Palette.Flux);
        preview.AddThemeConstantOverride("outline_size", 6);
        preview.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        SetDragPreview(preview);
        // The payload is "set|index", for example "core|2" for the third slot of set "core".
        return $"{Set}|{Index}";
    }

    /// <summary>
    /// Only payloads from this tile's own set are accepted. The trailing "|" keeps set "a" from
    /// accepting drags from set "ab".
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => data.VariantType == Variant.Type.String && data.AsString().StartsWith(Set + "|");

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // A non-numeric index is ignored and no swap happens.
        if (int.TryParse(data.AsString().Split('|')[1], out int from))
            _owner.Swap(Set, from, Index);
    }
}
