using Godot;

/// <summary>
/// Gives a character a BloverComponent blowing with blowClip.
/// </summary>
[GlobalClass, Tool]
public partial class BloverComponentDefinition : CharacterComponentDefinition
{
    [Export] public string blowClip = "Blow";

    public override CharacterComponentRuntime CreateRuntime() => new BloverComponent();
}
