using Godot;

/// <summary>A plant that is bowled down its row instead of standing in a cell.</summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlantBowlingBase : TowerDefensePlant
{
    protected BowlingComponent bowlingComponent;
    protected CharacterMoveComponent moveComponent;

    public override void _Ready()
    {
        base._Ready();
        if (CachedEditorHint || componentManager == null)
            return;
        bowlingComponent = componentManager.GetRuntime<BowlingComponent>();
        moveComponent = componentManager.GetRuntime<CharacterMoveComponent>();
    }
}
