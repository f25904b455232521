/*
 * Gives each bullet up to three bounces, counted per slot index and spent either on reaching a map
 * edge while moving outward or on a hit; a fourth request despawns the bullet. Process reflects
 * the velocity off walls, while TryContinue steers the bullet toward the nearest eligible other
 * character. An index's entry must exist, from OnSpawn or ImportState, before the other hooks read
 * it.
 */
using Godot;

/// <summary> Bounces off map edges and redirects on hit, capped at three bounces. </summary>
[GlobalClass]
public partial class ProjectileBehaviorNutStar : ProjectileBehaviorDefinition
{
    public override ProjectileBehaviorKernel CreateBulletFieldKernel(int capacity) => new Kernel();

    private sealed class Kernel : ProjectileBehaviorKernel
    {
        private readonly System.Collections.Generic.Dictionary<int, int> _bounces = new();

        public override void OnSpawn(int index, ref BulletData bullet) => _bounces[index] = 0;
        public override void OnDespawn(int index, ref BulletData bullet) => _bounces.Remove(index);
        public override Variant ExportState(int index) => _bounces[index];
        /// <summary>
        /// Clamping keeps imported counts within 0 to 3, the range that SpendBounce's equality
        /// check against 3 expects.
        /// </summary>
        public override void ImportState(int index, Variant value) => _bounces[index] = Mathf.Clamp(value.AsInt32(), 0, 3);

        public override void Process(int index, ref BulletData bullet, double delta)
        {
            TowerDefenseManager manager = TowerDefenseManager.Instance;
            float left = (float)manager.GetMapGroundLeft();
            float right = (float)manager.GetMapGroundRight();
            float top = (float)manager.GetMapGroundUp();
            float bottom = (float)manager.GetMapGroundDown();
            // A wall counts only while the bullet moves outward, so a bullet already reflected but
            // still on the edge is not flipped back on the next frame.
            bool wallX = (bullet.pos.X <= left && bullet.vel.X < 0f) || (bullet.pos.X >= right && bullet.vel.X > 0f);
            bool wallY = (bullet.pos.Y <= top && bullet.vel.Y < 0f) || (bullet.pos.Y >= bottom && bullet.vel.Y > 0f);
            if (!wallX && !wallY) return;
            if (!SpendBounce(index)) return;
            // Pulls the bullet back onto the boundary before reflecting it.
            bullet.pos = bullet.pos.Clamp(new Vector2(left, top), new Vector2(right, bottom));
            if (wallX) bullet.vel.X = -bullet.vel.X;
            if (wallY) bullet.vel.Y = -bullet.vel.Y;
        }

        public override bool TryContinue(ProjectileBehaviorTrigger trigger, int index, ref BulletData bullet, TowerDefenseCharacter hit)
        {
            if (trigger != ProjectileBehaviorTrigger.Hit) return false;
            if (!SpendBounce(index)) return true;

            TowerDefenseManager manager = TowerDefenseManager.Instance;
            TowerDefenseCharacter? target = null; float best = float.PositiveInfinity;
            foreach (TowerDefenseCharacter character in manager.characterRegistry.GetCleanCharactersList())
            {
                if (character == hit || character.camp == bullet.camp || character.IsDie() || character.isDestroy || character.IsEffectImmune || !character.IsHitBoxEnabled || !character.instance.canBeCollection || character.instance.invincible || (character.instance.maskFlags & bullet.collisionFlags) == 0 || Field.ContainsRememberedPenetrationTarget(index, ref bullet, character.GetInstanceId())) continue;
                float d = bullet.pos.DistanceSquaredTo(character.GetLogicalGlobalPosition());
                // Requiring d above zero skips a character at the bullet's exact position, whose
                // direction would normalize to zero.
                if (d > 0f && d < best) { best = d; target = character; }
            }
            // Without a target, the velocity turns by 60 degrees. The next line restores the
            // original speed, so a length of 10 stays 10.
            Vector2 forward = target == null ? bullet.vel.Rotated(Mathf.Pi / 3f).Normalized() : (target.GetLogicalGlobalPosition() - bullet.pos).Normalized();
            bullet.vel = forward * bullet.vel.Length();
            return true;
        }

        private bool SpendBounce(int index)
        {
            // At 3 the budget is spent, so the bullet despawns, and returning false stops the
            // caller from moving it.
            if (_bounces[index] == 3) { Field.Despawn(index); return false; }
            _bounces[index]++;
            return true;
        }
    }
}
