using Godot;

/// <summary>
/// An item on the field (a cola, a spikeball, a shield ...) that acts on a target character.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseItem : TowerDefenseCharacter
{
    // The clip the item plays while it is used on its target.
    protected virtual string TargetUseClip => "Use";

    /// <summary>Uses the item on the target; each item says what it does.</summary>
    protected virtual void ApplyToTarget(TowerDefenseCharacter target) { }

    /// <summary>Clears the item from the map (level end, shovel): gone without death effects.</summary>
    public virtual void ClearFromMap() => RemoveWithoutDeath();

    public void RemoveWithoutDeath()
    {
        suppressDeathrattles = true;
        skipDestroySet = true;
        Destroy();
    }
}
