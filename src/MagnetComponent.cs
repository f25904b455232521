using Godot;

/// <summary>
/// Pulls a metal armour piece off an enemy in range; the piece breaks down on the magnet
/// (breakDownArmor) for breakDownTime, then the magnet rests for restTime before pulling again.
/// </summary>
public class MagnetComponent : CharacterComponentRuntime
{
    public TowerDefenseArmorInstance breakDownArmor;
    private double _time;

    private MagnetComponentDefinition Definition => ComponentDefinition as MagnetComponentDefinition;

    /// <summary>The held piece is gone (digested or eaten) and the rest starts.</summary>
    public void BreakDownOver()
    {
        breakDownArmor = null;
        _time = Definition?.restTime ?? 0;
        if (GodotObject.IsInstanceValid(Owner.sprite))
            Owner.sprite.SetAnimation(Owner.idleAnimeClip);
    }

    protected override void OnPhysicsProcess(double delta)
    {
        var definition = Definition;
        if (definition == null || Owner.IsDie() || Owner.IsSleep())
            return;
        _time -= delta;
        if (breakDownArmor != null)
        {
            if (_time <= 0)
                BreakDownOver();
            return;
        }
        if (_time > 0 || !TowerDefenseManager.HasGameplayAuthority)
            return;
        var manager = TowerDefenseManager.Instance;
        Vector2 half = manager.GetMapGridSize() * (definition.radius + 0.5f);
        foreach (var enemy in manager.GetCharacterTargetFromRectList(Owner, new Rect2(Owner.GetLogicalGlobalPosition() - half, half * 2)))
        {
            if (enemy.IsEffectImmune || enemy.instance == null)
                continue;
            foreach (var armor in enemy.instance.armorList)
            {
                if (armor.isRemove || !armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.METALLIC))
                    continue;
                enemy.instance.ArmorDelete(armor.ArmorName);
                breakDownArmor = armor;
                _time = definition.breakDownTime;
                if (GodotObject.IsInstanceValid(Owner.sprite) && Owner.sprite.HasClip(definition.pullClip))
                    Owner.sprite.SetAnimation(definition.pullClip);
                return;
            }
        }
    }
}
