using Godot;
using Seldera.Client;

// The project's start (project.godot application/run/main_loop_type): adds Main to the root.
[GlobalClass]
public partial class Boot : SceneTree
{
    public override void _Initialize() => Root.CallDeferred(Node.MethodName.AddChild, new Main { Name = "Main" });
}
