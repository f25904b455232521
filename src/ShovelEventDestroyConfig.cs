/*
 * Shovel event that simply removes the character through ShovelDestroy.
 */
using Godot;

// 摧毁事件配置
[GlobalClass]
public partial class ShovelEventDestroyConfig : ShovelEventConfig {
    public override void Execute(TowerDefenseCharacter character) {
        character.ShovelDestroy();
    }
}
