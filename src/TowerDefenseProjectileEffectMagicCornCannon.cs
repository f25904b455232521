/*
 * Fires five cob-cannon explosions on the target's cell, 0.2 seconds apart, then frees itself. On
 * the side with gameplay authority it opens a pending battle operation in _Ready and closes it in
 * _ExitTree, so the control can track the attack until the node leaves. On visual-only or
 * non-authority peers, each explosion only plays its visuals and is freed at once.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseProjectileEffectMagicCornCannon : TowerDefenseProjectileEffectBase
{
    private static PackedScene _explosion;
    private static PackedScene Explosion => _explosion ??= GD.Load<PackedScene>("uid://cv2wbaqlfk7fh"); //爆炸体
    private int _count = 0; //已爆炸次数
    private double _remaining = 0; //剩余的时间
    private int _operation;
    private TowerDefenseControlNew _control;

    /// <summary>
    /// Stays true until the fifth pulse has fired, which bumps _count to 5.
    /// </summary>
    public override bool HasPendingAttack => _count < 5;

    public override string NetworkEffectId => "magic_corn_cannon";

    public override void _Ready() //就绪
    {
        if (IsInstanceValid(target)) //若目标有效
            gridPos = target.gridPos; //获取格子坐标
        GlobalPosition = TowerDefenseManager.GetMapCellPlantPos(gridPos); //设置位置
        // On failure _control stays unset, so the first physics frame frees the node.
        if (!PrepareNetworkEffect())
        {
            return;
        }

        _control = TowerDefenseManager.CurrentControl;
        if (!NetworkVisualOnly && TowerDefenseManager.HasGameplayAuthority)
        {
            // A value of 0 means no operation was opened, which _PhysicsProcess and _ExitTree both
            // check.
            _operation = _control.BeginPendingBattleOperation();
        }

        Pulse();
    } //就绪，初始化

    public override void _PhysicsProcess(double delta)
    {
        var activeControl = _control;
        // Frees the effect once its control is gone or this operation is no longer current; with
        // no operation, only the control check applies.
        if (!IsInstanceValid(activeControl)
            || _operation != 0 && !activeControl.IsPendingBattleOperationCurrent(_operation))
        {
            QueueFree();
            return;
        }

        if (!TowerDefenseManager.Instance.IsGameRunning()) //若战斗未开始
            return;
        _remaining -= delta; //剩余时间减去每帧间隔
        if (_remaining <= 0) //若剩余时间为0
        {
            if (_count >= 5) //若爆炸可销毁
            {
                QueueFree(); //销毁自身
            }
            else //若不可销毁
            {
                Pulse(); //触发爆炸
            }
        }
    } //物理帧处理

    private void Pulse() //爆炸
    {
        _count++; //已爆炸次数++
        // Adding keeps each frame's overshoot, so pulses land near 0, 0.2, 0.4, 0.6 and 0.8 s, and
        // the node frees at the next expiry, near 1.0 s.
        _remaining += 0.2; //每次爆炸间隔0.2秒
        var cornExplode = Explosion.Instantiate<TowerDefenseProjectileEffectCobCannonExplode>(); //实例化爆炸物
        cornExplode.Init(gridPos, camp, collisionFlag); //初始化
        cornExplode.GlobalPosition = GlobalPosition; //设置位置
        // These explosions never join the tree, so they add visuals but no gameplay.
        if (NetworkVisualOnly || !TowerDefenseManager.HasGameplayAuthority)
        {
            cornExplode.EffectCreate();
            cornExplode.Free();
            return;
        }

        TowerDefenseManager.GetCharacterNode().AddChild(cornExplode); //爆炸添加为节点
    } //爆炸

    public override void _ExitTree()
    {
        if (_operation != 0 && IsInstanceValid(_control))
        {
            _control.CompletePendingBattleOperation(_operation);
        }

        _operation = 0;
    }
}
