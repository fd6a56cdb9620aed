// Stand-in for the Godot engine API (not the engine): the popups and dialogs the Seldera client opens. They start
// hidden, as Godot's popups do; confirming is EmitSignal(AcceptDialog.SignalName.Confirmed), as in Godot.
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

    public AcceptDialog() => Visible = false;

    public string DialogText { get; set; } = "";
    public bool DialogAutowrap { get; set; }
    public string OkButtonText { get; set; } = "OK";
}

public partial class ConfirmationDialog : AcceptDialog
{
}
