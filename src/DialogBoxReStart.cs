using Godot;

public partial class DialogBoxReStart : DialogPopup
{
	public override void _Ready()
	{
		base._Ready();
		GetNode<BaseButton>("%TrueButton").Pressed += TrueButtonPressed;
		GetNode<BaseButton>("%FalseButton").Pressed += FalseButtonPressed;
	}

	/// <summary>
	/// True按钮按下(重启关卡)
	/// </summary>
	public void TrueButtonPressed()
	{
		if (Global.Instance.enterLevelMode == "OnlineLevel")
		{
			// Not awaited, so the reload below goes ahead without waiting for the failure report.
			_ = InternetServerManager.Instance.OnlineLevelPost("failure");
		}
		// A two-player battle keeps no progress, so its restart leaves the single-player one alone;
		// the host restarts it for both sides.
		if (Global.IsMultiplayerMode)
		{
			MultiPlayerManager.Instance.RestartBattle();
			return;
		}
		var control = TowerDefenseManager.Instance?.currentControl;
		// A freed control or a level with no name skips the progress deletion, but the scene still
		// reloads.
		var levelName = IsInstanceValid(control) ? control.levelConfig?.name : null;
		if (!string.IsNullOrEmpty(levelName))
			GameSaveManager.Instance.DeleteLevelProgress(levelName, control.ModLevelIdentity);
		else
			GD.PushWarning("[ReStart] 缺少当前关卡信息，跳过进度清理直接重载。");
		// The dialog sits under the DialogManager autoload, which outlives the reloaded battle.
		CloseDialog();
		SceneManager.Instance.ReloadScene(restart: true);
	}

	/// <summary>
	/// False按钮按下
	/// </summary>
	public void FalseButtonPressed()
	{
		var control = TowerDefenseManager.Instance?.currentControl;
		if (IsInstanceValid(control)) control.SetPause(false);
		CloseDialog();
	}
}
