/*
 * Pushes a struck character sideways, away from the hit point, on the gameplay authority only.
 * Dead or hard-control-immune targets stay put.
 */
using Godot;

/// <summary>Knocks the character back from the hit, distance cells over time seconds.</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventHitBack : TowerDefenseCharacterEventBase
{
    [Export] public double distance = 0.5;
    [Export] public double time = 0.3;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target) => Run(pos, target, distance, time);

    public static void Run(Vector2 pos, TowerDefenseCharacter target, double distance, double time)
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null || !TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || target.IsDie() || target.IsHardControlImmune)
            return;
        // A target exactly level with the hit point counts as being on its right, so it is pushed
        // right.
        float away = target.GetLogicalGlobalPosition().X >= pos.X ? 1 : -1;
        // Distance is in cells and is turned into world units by the grid cell width.
        target.ApplyBowlingImpactDisplacement(away * distance * manager.gridSize.X, time);
    }
}
