/*
 * Defines per-bullet hooks, each keyed by the bullet's slot index and given the bullet's data by
 * reference, so overrides change it in place. Every hook does nothing by default, and TryContinue
 * returns false by default.
 */
using Godot;

/// <summary> Imperative projectile extension invoked by BulletField in a fixed order. </summary>
public abstract class ProjectileBehaviorKernel
{
    /// <summary>
    /// Null until Bind runs, so a kernel must not use Field before it is bound.
    /// </summary>
    public BulletField Field { get; private set; } = null!;
    internal void Bind(BulletField field) => Field = field;

    public virtual void OnSpawn(int index, ref BulletData bullet) { }
    public virtual void Process(int index, ref BulletData bullet, double delta) { }
    public virtual void OnHitTarget(int index, ref BulletData bullet, TowerDefenseCharacter target) { }
    public virtual void OnLand(int index, ref BulletData bullet) { }
    public virtual bool TryContinue(ProjectileBehaviorTrigger trigger, int index, ref BulletData bullet, TowerDefenseCharacter hitTarget) => false;
    public virtual Variant ExportState(int index) => default;
    public virtual void ImportState(int index, Variant state) { }
    public virtual void OnDespawn(int index, ref BulletData bullet) { }
}
