/*
 * Shovel event that spawns plant-camp jalapeno fire at the character's grid cell, scaled by its
 * cost, then optionally destroys it.
 */
using Godot;

// 辣椒火焰事件配置
[GlobalClass]
public partial class ShovelEventJalapenoConfig : ShovelEventConfig {
    [Export]
    public bool destroy = true;
    public override void Execute(TowerDefenseCharacter character) {
        // A cost of zero or less skips the fire.
        if (character.cost > 0) {
            // 产生特效
            TowerDefenseCharacter.CreateJalapenoFire(TowerDefenseEnum.CHARACTER_CAMP.PLANT, character.gridPos, character.cost);
        }
        if (destroy) {
            character.ShovelDestroy();
        }
    }
}
