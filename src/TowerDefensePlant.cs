using Godot;

/// <summary>
/// A plant: planted from a packet into a cell, it stands still and runs its abilities while
/// awake and in battle.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlant : TowerDefenseCharacter
{
    public TowerDefensePlant()
    {
        camp = TowerDefenseEnum.CHARACTER_CAMP.PLANT;
    }

    public override void _Ready()
    {
        base._Ready();
        if (CachedEditorHint)
            return;
        if (inGame && IsInstanceValid(cell))
            cell.AddCharacter(this);
        if (inGame && !editorPreviewMode)
            BindBattlefieldAbilities();
    }

    // Hooks a plant's abilities (components, timers) into the battle once it is planted.
    protected virtual void BindBattlefieldAbilities() { }

    /// <summary>Abilities run only for a living, awake plant in battle (not a preview).</summary>
    public bool CanRunAbility() => inGame && !editorPreviewMode && !isDestroy && !IsDie() && !IsSleep();

    public bool CanTargetWithAbility(TowerDefenseCharacter target)
        => IsInstanceValid(target) && target.camp != camp && !target.IsDie() && !target.isDestroy && target.IsHitBoxEnabled;

    public virtual bool CanStackPlant(TowerDefensePacketConfig packet) => false;
    public virtual bool TryStackPlant(TowerDefensePacketConfig packet) => false;

    public override void Destroy(bool freeInstance = true)
    {
        if (IsInstanceValid(cell))
            cell.RemoveCharacter(this);
        base.Destroy(freeInstance);
    }
}
