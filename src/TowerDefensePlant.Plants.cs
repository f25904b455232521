using Godot;

// Hooks of the base plant that single plants override.
public partial class TowerDefensePlant : IPlantStackHost
{
    // The plant decides itself which packets may be stacked onto it (PlantStackComponent asks).
    public virtual bool hasOwnStackRule => false;
    public virtual string stackPlacementKind => PlantStackComponent.DefaultPlacementKind;
    public virtual Godot.Collections.Dictionary ExportStackState() => new();
    public virtual void ImportStackState(Godot.Collections.Dictionary data) { }

    // Whether the form's body scale (a transformed plant's size) applies to this plant.
    protected virtual bool AppliesFormBodyScale => false;

    // Plants stand in their cell; one that walks keeps its grid position updated.
    public virtual bool ShouldUpdateGridPos() => false;

    // Whether planting this plant raises its packet's cost.
    public virtual bool CountsTowardPacketCostGrowth => true;

    /// <summary>Another plant was planted over this one (an upgrade or a copy).</summary>
    public virtual void Cover(TowerDefenseCharacter character) { }

    /// <summary>The plant has been put into battle (planted or summoned).</summary>
    public virtual void Spawn() { }

    /// <summary>The skin (custom) of the plant was switched to customKey.</summary>
    public virtual void OnCustomSwitched(string customKey) { }

    /// <summary>A plant may take an attack on itself instead of being hurt (e.g. eaten by a magnet).</summary>
    public virtual bool TryConsumeAttack(TowerDefenseCharacter character, string type, double num) => false;

    public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        if (!TryConsumeAttack(character, type, num))
            base.AttackDeal(character, type, num);
    }

    public override void DamagePointReach(string damagePointName) => ApplyDamagePointState(damagePointName);

    /// <summary>The body fell to a damage point: the plant shows its worn state.</summary>
    public virtual void ApplyDamagePointState(string damagePointName) => base.DamagePointReach(damagePointName);
}
