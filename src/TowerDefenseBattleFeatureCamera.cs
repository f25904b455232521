using Godot;

/// <summary>
/// The battle's camera: the feature puts a camera control into the battle scene and frees it with
/// the battle.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureCamera : TowerDefenseBattleFeature
{
    public TowerDefenseCameraControl cameraControl;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        cameraControl = new TowerDefenseCameraControl();
        control.AddChild(cameraControl);
    }

    public override void Destroy()
    {
        if (GodotObject.IsInstanceValid(cameraControl)) cameraControl.QueueFree();
        base.Destroy();
    }
}
