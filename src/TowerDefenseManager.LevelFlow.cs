using Godot;
using static TowerDefenseEnum;

public partial class TowerDefenseManager : Node2D
{
	/// <summary>
	/// The save key of the built-in level being played, from its place in Global's level list; ""
	/// for a sandbox, mod or unlisted level.
	/// </summary>
	public string GetCurrentLevelSaveKey()
	{
		var global = Global.Instance;
		// The entry after levelId - 1 is the current one.
		return global.enterLevelMode == "" && global.currentChapterId >= 0 && global.currentLevelId >= 0
			&& TryGetNextLevelData(global.currentLevelChoose, global.currentChapterId, global.currentLevelId - 1, out var level)
			? level.GetValueOrDefault("SaveKey", "").AsString()
			: "";
	}

	/// <summary>
	/// Counts a win of the built-in level being played in Level/{SaveKey}/Key/Finish.
	/// </summary>
	public void RecordLevelFinish()
	{
		string saveKey = GetCurrentLevelSaveKey();
		if (saveKey == "") return;
		var levelValue = GameSaveManager.Instance.GetLevelValue(saveKey);
		var key = levelValue.GetValueOrDefault("Key", new Godot.Collections.Dictionary()).AsGodotDictionary();
		key["Finish"] = key.GetValueOrDefault("Finish", 0).AsInt32() + 1;
		levelValue["Key"] = key;
		GameSaveManager.Instance.SetLevelValue(saveKey, levelValue);
	}

	/// <summary>
	/// Puts the won level's reward on the field at GetRewardSpawnPosition; a level without one goes
	/// straight on.
	/// </summary>
	public TowerDefenseLevelReward LevelRewardCreate()
	{
		var config = currentControl?.levelConfig as TowerDefenseLevelConfig;
		if ((config?.rewardType ?? LEVEL_REWARDTYPE.NOONE) == LEVEL_REWARDTYPE.NOONE)
		{
			TowerDefenseLevelReward.LeadOn();
			return null;
		}
		var reward = new TowerDefenseLevelReward
		{
			rewardType = config.rewardType,
			rewardName = config.rewardName,
			rewardCoin = config.rewardCoin,
		};
		GetCharacterNode().AddChild(reward);
		reward.GlobalPosition = GetRewardSpawnPosition();
		return reward;
	}

	/// <summary>
	/// A zombie of the zombie camp that dies in a running battle drops its falling object (coins,
	/// zen garden loot); the host sends it to the clients.
	/// </summary>
	public void ZombieDeathDrop(TowerDefenseCharacter zombie)
	{
		if (!zombie.inGame || zombie.camp != CHARACTER_CAMP.ZOMBIE || !HasGameplayAuthority || !IsGameRunning()) return;
		using (BeginFallingObjectReplicationCapture())
			FallingObjectCreate(zombie.GlobalPosition, 0, new Vector2((float)GD.RandRange(-50.0, 50.0), -300), 980);
	}
}
