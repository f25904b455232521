using Godot;

/// <summary>
/// A cannon character's shot: once loaded (canFire) it fires its projectile in an arc at a point,
/// chosen by a press on the cannon and then on the target, or by itself at the nearest enemy
/// with autoAttack; then it reloads for restTime.
/// </summary>
public class CannonComponent : CharacterComponentRuntime
{
    public float restTime = 30f;
    public bool canFire;
    public bool autoAttack;
    private double _rest;
    private bool _aiming;

    private CannonComponentDefinition Definition => ComponentDefinition as CannonComponentDefinition;

    internal override bool WantsInput => true;

    protected override void OnBound()
    {
        var definition = Definition;
        if (definition == null)
            return;
        restTime = definition.restTime;
        autoAttack = definition.autoAttack;
        _rest = definition.startRestTime;
        canFire = _rest <= 0;
    }

    public bool CanFire() => canFire && Alive && !IsReleased && !Owner.IsDie() && !Owner.IsSleep();

    /// <summary>Fires at the world point and starts reloading.</summary>
    public void FireAt(Vector2 world)
    {
        var definition = Definition;
        if (!CanFire() || definition?.projectile == null)
            return;
        canFire = false;
        _aiming = false;
        _rest = restTime;
        if (GodotObject.IsInstanceValid(Owner.sprite) && Owner.sprite.HasClip(definition.fireClip))
        {
            Owner.sprite.SetAnimation(definition.fireClip, false);
            Owner.sprite.AddAnimation(Owner.idleAnimeClip);
        }
        if (!TowerDefenseManager.HasGameplayAuthority)
            return;
        Vector2 start = Owner.GetLogicalGlobalPosition() + definition.fireOffset;
        FireComponent.CreateProjectilePositionByData(Owner, null, -definition.fireOffset.Y, start, Vector2.Zero, definition.projectile, -1, Owner.camp,
            default, new BulletFieldSpawnOverrides
            {
                gridYOverride = TowerDefenseManager.Instance.GetMapGridPos(world).Y,
                fireMethodFlagsOverride = (int)TowerDefenseEnum.PROJECTILE_FIRE_METHOD_FLAG.CATAPULT,
                catapultStartPositionOverride = start,
                catapultTargetPositionOverride = world,
            });
    }

    protected override void OnPhysicsProcess(double delta)
    {
        if (!canFire)
        {
            _rest -= delta;
            if (_rest <= 0)
                canFire = true;
            return;
        }
        if (!autoAttack || !TowerDefenseManager.HasGameplayAuthority)
            return;
        // The enemy nearest to the cannon.
        TowerDefenseCharacter nearest = null;
        float best = float.MaxValue;
        foreach (var value in TowerDefenseManager.Instance.GetCampTarget(Owner.camp))
        {
            var enemy = value.As<TowerDefenseCharacter>();
            if (!GodotObject.IsInstanceValid(enemy) || enemy.IsDie() || !enemy.IsInsidePlantingArea)
                continue;
            float distance = enemy.GetLogicalGlobalPosition().DistanceSquaredTo(Owner.GetLogicalGlobalPosition());
            if (distance < best)
            {
                best = distance;
                nearest = enemy;
            }
        }
        if (nearest != null)
            FireAt(nearest.GetLogicalGlobalPosition());
    }

    // A press on the loaded cannon starts aiming; the next press is the target.
    internal override void ProcessInput(InputEvent inputEvent)
    {
        var manager = TowerDefenseManager.Instance;
        if (autoAttack || inputEvent == null || !inputEvent.IsActionPressed("Press") || !CanFire() || !GodotObject.IsInstanceValid(manager))
            return;
        Vector2 position = Owner.GetGlobalMousePosition();
        if (_aiming)
            FireAt(position);
        else
            _aiming = manager.GetMapGridPos(position) == Owner.gridPos;
    }
}
