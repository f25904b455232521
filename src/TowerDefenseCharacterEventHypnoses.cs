using Godot;

/// <summary>Hypnotizes the character over to the other camp, for time seconds (for good when negative).</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventHypnoses : TowerDefenseCharacterEventBase
{
    [Export] public double time = -1;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target) => Run(target, time);

    public static void Run(TowerDefenseCharacter target, double time)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || target.IsDie() || target.instance == null || target.instance.hypnoses)
            return;
        target.Hypnoses();
        if (time < 0 || !target.IsInsideTree())
            return;
        target.GetTree().CreateTimer(time, false).Timeout += () =>
        {
            if (IsInstanceValid(target) && !target.IsDie() && target.instance.hypnoses)
                target.Hypnoses();
        };
    }
}
