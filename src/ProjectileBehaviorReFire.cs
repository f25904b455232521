using System.Collections.Generic;
using Godot;

/// <summary>
/// On hit or landing, fires the same bullet again at the nearest target, up to `times` per bullet.
/// </summary>
[GlobalClass]
public partial class ProjectileBehaviorReFire : ProjectileBehaviorDefinition
{
    public enum FlightMode { Straight, Catapult, Tracking }

    [Export] public FlightMode flight = FlightMode.Tracking;
    [Export] public float speed = 300f;
    [Export] public double arcHeight = 100.0;
    [Export] public int times = 1;

    public override ProjectileBehaviorKernel CreateBulletFieldKernel(int capacity) => new Kernel(this);

    private sealed class Kernel(ProjectileBehaviorReFire definition) : ProjectileBehaviorKernel
    {
        /// <summary> Re-fires used per bullet slot, from OnSpawn to OnDespawn. </summary>
        private readonly Dictionary<int, int> _used = new();

        public override void OnSpawn(int index, ref BulletData bullet) => _used[index] = 0;
        public override void OnDespawn(int index, ref BulletData bullet) => _used.Remove(index);
        public override Variant ExportState(int index) => _used[index];
        public override void ImportState(int index, Variant state) => _used[index] = Mathf.Max(0, state.AsInt32());

        public override bool TryContinue(ProjectileBehaviorTrigger trigger, int index, ref BulletData bullet, TowerDefenseCharacter hitTarget)
        {
            if (_used[index] >= definition.times) return false;
            TowerDefenseCharacter target = TowerDefenseManager.Instance.GetProjectileTargetNearest(
                bullet.pos, bullet.gridPos, bullet.collisionFlags, bullet.camp, definition.speed);
            // The target just hit is not fired at again.
            if (target == hitTarget) target = null;
            // A catapult arc needs a target to land on; the other modes fly on without one.
            if (definition.flight == FlightMode.Catapult && !GodotObject.IsInstanceValid(target)) return false;
            _used[index]++;
            Field.ReFireBullet(index, definition.flight, target, definition.speed, definition.arcHeight);
            return true;
        }
    }
}
