using Godot;

/// <summary>The character attacks (and acts) slower by timeScaleValue for time seconds.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffAttackSpeedDown : TowerDefenseCharacterBuffTimeMagic
{
    public override Color FrameMeshColorMultiplier => Colors.White;

    public override void _Init()
    {
        key = "AttackSpeedDown";
    }
}
