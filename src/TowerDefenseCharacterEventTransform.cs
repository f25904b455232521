using Godot;

/// <summary>Turns the character into transformName (a zombie into an imp, ...).</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventTransform : TowerDefenseCharacterEventBase
{
    [Export] public string transformName = "ZombieImp";
    // Imps (and their kin) are left as they are.
    [Export] public bool excludeImpFamily = true;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        if (TowerDefenseManager.HasGameplayAuthority && CanTransform(target, transformName, excludeImpFamily))
            target.TransformTo(transformName);
    }

    /// <summary>A living, non-boss zombie that is not transformName (nor an imp, with excludeImpFamily).</summary>
    public static bool CanTransform(TowerDefenseCharacter target, string transformName, bool excludeImpFamily)
        => target is TowerDefenseZombie && target.CanBeReplacedByTransform && !target.IsBossCharacter && !target.IsEffectImmune
           && target.config != null && target.config.name != transformName && !(excludeImpFamily && target.config.name.Contains("Imp"));

    /// <summary>A plant of the other camp that a transform may replace.</summary>
    public static bool IsEnemyTransformablePlant(TowerDefenseCharacter target, TowerDefenseEnum.CHARACTER_CAMP camp)
        => target is TowerDefensePlant plant && plant.camp != camp && plant.CanBeTransformed && !plant.IsEffectImmune;
}
