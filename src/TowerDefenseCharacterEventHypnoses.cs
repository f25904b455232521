using Godot;

/// <summary>Hypnotizes the character over to the other camp, for time seconds (for good when negative).</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventHypnoses : TowerDefenseCharacterEventBase
{
    [Export] public double time = -1;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target) => Run(target, time);

    public static void Run(TowerDefenseCharacter target, double time)
    {
        if (TowerDefenseManager.HasGameplayAuthority && IsInstanceValid(target) && !target.IsDie())
            target.Hypnoses(time, false);
    }
}
