using Godot;

/// <summary>
/// 骰子炸弹精灵：运行时在基准偏移附近随机抖动 / Dice bomb sprite: while running, jitters randomly around its base offset.
/// </summary>
[Tool]
public partial class DiceBombSprite : AdobeAnimateSpriteBase
{
    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun())
        {
            return;
        }
        // 每帧在基准偏移上叠加 [-1, 1] 的随机偏移 / Each frame, add a random [-1, 1] offset to the base offset
        offset = new Vector2(-40, -40) + new Vector2(GD.Randf() * 2 - 1, GD.Randf() * 2 - 1);
    }
}
