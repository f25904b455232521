using Godot;

/// <summary>Coffee: the character acts faster (timeScaleValue) for time seconds.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffCoffee : TowerDefenseCharacterBuffTimeMagic
{
    public override Color FrameMeshColorMultiplier => Colors.White;

    public override void _Init()
    {
        key = "Coffee";
        timeScaleValue = 1.25;
    }
}
