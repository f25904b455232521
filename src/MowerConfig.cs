/*
 * Editor resource describing a mower: art, text, unlock conditions and events. Execute runs each
 * event on a character in list order; Unlock checks a debug flag, then the saved flag, then every
 * condition, and saves success.
 */
using Godot;

[Tool]
// ReSharper disable once InconsistentNaming
[GlobalClass]
public partial class MowerConfig : Resource
{
  #region Editable

  // 动态加载 Sprite 精灵
  [Export] public Texture2D texture;

  // 静态加载 Sprite 精灵
  [Export] public PackedScene sprite;

  [Export] public string saveKey;
  [Export] public Godot.Collections.Array<UnlockConditionBaseConfig> unlockCheckList;

  [Export] public string name;
  [Export] public string describe;
  [Export] public string handbookDescribe;
  [Export] public string handbookStory;

  #endregion


  [Export] public Godot.Collections.Array<MowerEventConfig> eventList;

  public void Execute(TowerDefenseCharacter character)
  {
    foreach (var eventConfig in eventList)
    {
      eventConfig.Execute(character);
    }
  }

  public bool Unlock()
  {
    if (CommandManager.Instance.debugPacketOpenAll)
    {
      return true;
    }

    // 如果已经解锁过了则无视其他条件
    if (GameSaveManager.Instance.GetFeatureValue(saveKey) > 0)
      return true;

    // A missing or empty condition list never unlocks a mower not already saved as unlocked.
    if (unlockCheckList == null || unlockCheckList.Count <= 0)
      return false;

    foreach (var checkConfig in unlockCheckList)
    {
      // The first failing condition returns false, skipping the rest.
      if (!checkConfig.Check())
      {
        return false;
      }
    }
    
    // Saving the flag lets later calls return at the saved-value check without rechecking
    // conditions.
    GameSaveManager.Instance.SetFeatureValue(saveKey, true);
    GameSaveManager.Instance.Save();

    return true;
  }
}
