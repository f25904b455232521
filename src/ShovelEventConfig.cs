/*
 * Base resource for shovel events; subclasses override Execute, and this default does nothing.
 */
using Godot;

// 事件配置
[GlobalClass]
public partial class ShovelEventConfig : Resource {
    public virtual void Execute(TowerDefenseCharacter character) { }
}
