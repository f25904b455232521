/*
 * Stores editor-exported movement settings for a character: base velocity, gravity and a speed
 * multiplier. CreateRuntime supplies the runtime movement component.
 */
#nullable enable

using Godot;
using Godot.Bridge;

[GlobalClass]
[Tool]
public partial class CharacterMoveComponentDefinition : CharacterComponentDefinition
{
    /// <summary>
    /// 移动速度
    /// </summary>
    [Export] public Vector2 velocity = Vector2.Zero;
    /// <summary>
    /// 重力
    /// </summary>
    [Export] public double gravity = 0.0;
    /// <summary>
    /// 移动速度倍率
    /// </summary>
    [Export] public double moveScale = 1.0;

    /// <summary>
    /// Each call builds a new CharacterMoveComponent, so runtimes are never shared between callers.
    /// </summary>
    public override CharacterComponentRuntime CreateRuntime()
    {
        return new CharacterMoveComponent();
    }
}
