// Stand-in for the Godot engine API (not the engine): the popups and dialogs the Seldera client opens. They start
// hidden, as Godot's popups do. A dialog's OK button sits at its bottom centre: a click on it hides the dialog and
// emits Confirmed, as in Godot (EmitSignal(AcceptDialog.SignalName.Confirmed) confirms without hiding).
using System;

namespace Godot;

public partial class Popup : Window
{
    public Popup() => Visible = false;
}

public partial class PopupPanel : Popup
{
}

public partial class AcceptDialog : Window
{
    public event Action Confirmed;

    public new class SignalName : Window.SignalName
    {
        public static readonly StringName Confirmed = "confirmed";
    }

    private readonly Button _ok = new()
    {
        Text = "OK", AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 1, AnchorBottom = 1, OffsetTop = -8, OffsetBottom = -8,
        GrowHorizontal = Control.GrowDirection.Both, GrowVertical = Control.GrowDirection.Begin,
    };

    public AcceptDialog()
    {
        Visible = false;
        _ok.Pressed += () => { Hide(); Confirmed?.Invoke(); };
        AddChild(_ok, false, InternalMode.Back);
    }

    public string DialogText { get; set; } = "";
    public bool DialogAutowrap { get; set; }
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
}

public partial class ConfirmationDialog : AcceptDialog
{
}
