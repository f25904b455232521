/*
 * A coin pickup that, outside multiplayer, saves a garden reward (chocolate or not) through a new
 * garden session. Only after the save succeeds does it set CollectionCredited and run the base
 * collection. A static gate lets one save run at a time across all instances. While the save runs,
 * it holds a pending operation on the current battle and completes that operation when it
 * finishes.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseGardenReward : TowerDefenseCoinBase
{
    /// <summary>
    /// Static, so all instances share it; each wait is paired with the Release in finally.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim RewardGate = new(1, 1);

    [Export]
    public bool IsChocolate { get; set; } = false;

    private bool _saving;

    public override void _Ready()
    {
        base._Ready();
        canMagnet = false;
    }

    public override async void Collection()
    {
        // _saving blocks repeat collections during the await, since this async void returns to the
        // caller at the first await.
        if (die || isCollect || _saving || Global.IsMultiplayerMode)
        {
            return;
        }

        _saving = true;
        var battle = TowerDefenseManager.Instance.currentControl;
        // Zero stands for "no operation begun", and only a nonzero id is completed later.
        var pendingOperation = IsInstanceValid(battle)
            ? battle.BeginPendingBattleOperation(false)
            : 0;
        await RewardGate.WaitAsync();
        try
        {
            var session = await ZenGardenSession.CreateAsync();
            // On failure the item stays uncollected, and the finally block clears _saving so it
            // can be tried again.
            if (!await session.AwardBattleReward(IsChocolate))
            {
                BroadCastManager.Instance.BroadCastFloatCreate(
                    session.Message, Colors.OrangeRed);
                return;
            }

            BroadCastManager.Instance.BroadCastFloatCreate(
                session.Message, Colors.Gold);
            // 只有确认写入花园成功后，才允许基类继续播放吸收效果并计入战斗资源。
            CollectionCredited = true;
            base.Collection();
        }
        catch (System.Exception e)
        {
            BroadCastManager.Instance.BroadCastFloatCreate(
                "花园奖励保存失败：" + e.Message, Colors.OrangeRed);
        }
        finally
        {
            _saving = false;
            RewardGate.Release();
            if (pendingOperation != 0 &&
                IsInstanceValid(battle))
            {
                battle.CompletePendingBattleOperation(pendingOperation);
            }
        }
    }
}
