using Godot;

/// <summary>Explosion damage: what it kills is burnt to ash.</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventExplodeHurt : TowerDefenseCharacterEventBase
{
    [Export] public double num = 1800;
    // The kind of blast ("Normal", "Jala" for fire ...), kept for the events that follow it.
    [Export] public string type = "Normal";

    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || target.IsDie() || target.isDestroy)
            return;
        // A plant or zombie this blast kills dies blown up (its death visuals read isExplode).
        var plant = target as TowerDefensePlant;
        var zombie = target as TowerDefenseZombie;
        if (plant != null)
            plant.isExplode = true;
        if (zombie != null)
            zombie.isExplode = true;
        target.Hurt(num, true, default, true);
        if (plant != null)
            plant.isExplode = plant.IsDie();
        if (zombie != null)
            zombie.isExplode = zombie.IsDie();
        if (target.die)
            TowerDefenseManager.CreateCharacterAshEffect(target);
    }
}
