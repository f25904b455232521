using Godot;
using Godot.Collections;

/// <summary>
/// Gives a character a FireComponent: its fire checks, interval, shots per check, ranges (cells,
/// -1 unlimited), the shoot clip and the clip event that releases the volley.
/// </summary>
[GlobalClass, Tool]
public partial class FireComponentDefinition : CharacterComponentDefinition
{
    [Export] public Array<FireComponentCheck> fireCheckList = new();
    [Export] public float fireInterval = 1.5f;
    [Export] public int fireNum = 1;
    [Export] public float fireLength = -1;
    [Export] public float checkLength = -1;
    [Export] public bool fireDirect;
    [Export] public string shootClip = "Shoot";
    [Export] public string fireEvent = "fire";
    // Off for characters that shoot their volley themselves (OnFireVolley).
    [Export] public bool spawnProjectiles = true;

    public override CharacterComponentRuntime CreateRuntime() => new FireComponent();
}
