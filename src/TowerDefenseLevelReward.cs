using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The won level's reward on the field. Collecting it gives it (a packet, a collectable, coins),
/// saves, and goes on to the next level, or back to the level choice after the last.
/// </summary>
public partial class TowerDefenseLevelReward : Button
{
    public TowerDefenseEnum.LEVEL_REWARDTYPE rewardType;
    public string rewardName = "";
    public int rewardCoin;

    public override void _Ready()
    {
        Text = rewardType == TowerDefenseEnum.LEVEL_REWARDTYPE.COIN ? rewardCoin.ToString() : rewardName != "" ? rewardName : rewardType.ToString();
        Pressed += Collection;
    }

    public void Collection()
    {
        Disabled = true;
        var saves = GameSaveManager.Instance;
        switch (rewardType)
        {
            case TowerDefenseEnum.LEVEL_REWARDTYPE.PACKET:
                var packetValue = saves.GetTowerDefensePacketValue(rewardName);
                packetValue["Unlock"] = true;
                saves.SetTowerDefensePacketValue(rewardName, packetValue);
                break;
            case TowerDefenseEnum.LEVEL_REWARDTYPE.COLLECTABLE:
                if (TowerDefenseManager.GetCollectableRewardConfig(rewardName) is MowerConfig mower) mower.Unlock();
                break;
            case TowerDefenseEnum.LEVEL_REWARDTYPE.COIN:
                TowerDefenseManager.Instance.AddCoin(rewardCoin);
                break;
        }
        LeadOn();
    }

    /// <summary>
    /// Saves and goes on to the next level, or back to the level choice after the last.
    /// </summary>
    public static void LeadOn()
    {
        var manager = TowerDefenseManager.Instance;
        GameSaveManager.Instance.Save();
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.SettlementCompleted,
            new(manager.currentControl?.levelConfig?.name ?? "", "settlement", "win"));
        var global = Global.Instance;
        if (manager.SetNextLevel(global.currentLevelChoose, global.currentChapterId, global.currentLevelId) != null)
            SceneManager.Instance.ReloadScene();
        else
            SceneManager.Instance.ChangeScene("LevelChoose", true);
    }
}
