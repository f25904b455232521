/*
 * Each physics frame, while this host has gameplay authority, the game is running and this is the
 * manager's current map, it drops a "PlantPinata" packet every 15 seconds and then tries to
 * possess each eligible zombie with a ghost. Every host that is successfully possessed is recorded
 * by instance id in _possessed, so it is skipped on later frames. An id leaves the set when its
 * character is removed. Saving writes the recorded hosts as node names, and loading resolves those
 * names back to ids.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// 万圣夜关卡：每15秒在随机位置投下糖果；符合条件的僵尸会被幽灵附身，每只僵尸在本关只会被附身一次。
/// </summary>
public partial class TowerDefenseMapHalloween : TowerDefenseMap
{
  /// <summary>记录本关已被附身的僵尸，防止一只身上叠两个幽灵</summary>
  private readonly HashSet<ulong> _possessed = [];
  /// <summary>每次关卡物理帧复用的候选列表，避免60帧/秒的List分配</summary>
  private readonly List<TowerDefenseCharacter> _hosts = [];
  /// <summary>
  /// Seconds accumulated toward the next candy drop; it is written to and restored from the save.
  /// </summary>
  private double _candyTime;

  public override void _PhysicsProcess(double delta)
  {
    base._PhysicsProcess(delta);
    var manager = TowerDefenseManager.Instance;
    if (!TowerDefenseManager.HasGameplayAuthority || !TowerDefenseManager._IsGameRunning() ||
        manager.GetMapCurrentMap() != this)
      return;

    // 每15秒：随机位置刷出糖果
    _candyTime += delta;
    if (_candyTime >= 15)
    {
      // Subtracting keeps the overshoot, so drops stay on a 15-second cadence: 15.02 leaves 0.02.
      // Only one drop happens per frame, however large delta is.
      _candyTime -= 15;
      // The x position is random across the ground width, and y sits 100 units above the grid's
      // starting row.
      Vector2 spawnPos = new(
        (float)GD.RandRange(manager.GetMapGroundLeft(), manager.GetMapGroundRight()),
        manager.GetMapGridBeginPos().Y - 100);
      manager.SpawnPacket(TowerDefenseManager.GetPacketConfig("PlantPinata"), spawnPos, 15);
    }

    // 收集场上未附身的僵尸（复用列表）
    _hosts.Clear();
    var characters = manager.characterRegistry.GetCleanCharactersList();
    // A zombie is added only when every condition passes. Ghosts and bosses never qualify, and
    // neither does a zombie possessed earlier in this level, even if its ghost is gone.
    for (int i = 0, n = characters.Count; i < n; i++)
      if (characters[i] is TowerDefenseZombie zombie &&
          zombie is not TowerDefenseZombieGhost &&
          !zombie.IsBossCharacter && !zombie.IsEffectImmune &&
          !zombie.IsDie() && !zombie.hasGhost && !zombie.isRise && !zombie.nearDie &&
          TowerDefenseZombieCarryRelation.CanStartCarry(zombie) &&
          zombie.inGame && !zombie.isShow && !zombie.isDestroy &&
          manager.CheckMapGridPosIn(zombie.gridPos) &&
          // 仅遮罩第1位置位的单位可附身
          (zombie.instance.maskFlags & 1) != 0 &&
          // 目标登记组件允许携带的单位才可附身
          zombie.targetRegistrationComponent?.canCarry == true &&
          // 本关曾经附身过的僵尸不可再次附身
          !_possessed.Contains(zombie.GetInstanceId()))
        _hosts.Add(zombie);

    for (int i = 0, n = _hosts.Count; i < n; i++)
    {
      var host = (TowerDefenseZombie)_hosts[i];
      // 在宿主位置生成幽灵
      var ghost = TowerDefenseCharacter.CreateCharacter("ZombieGhost", host.GetLogicalGlobalPosition(),
        host.gridPos, host.groundHeight) as TowerDefenseZombieGhost;
      if (!IsInstanceValid(ghost))
        continue;
      TowerDefenseCharacter.InheritSpawnCamp(ghost, host);
      // Carry reports success through host.hasGhost, which the next check reads.
      ghost.Carry(host);
      // 附身未成功时立即销毁幽灵
      if (!host.hasGhost)
      {
        ghost.Destroy(true);
        continue;
      }
      // The id is recorded only after success, so a failed attempt leaves the zombie eligible on
      // later frames.
      _possessed.Add(host.GetInstanceId());
      TowerDefenseManager.PublishSpawnedCharacter("ZombieGhost", ghost);
    }
  }

  /// <summary>角色被移除时清理附身记录</summary>
  internal override void OnBattleCharacterRemoved(TowerDefenseCharacter unit)
  {
    _possessed.Remove(unit.GetInstanceId());
  }

  /// <summary>基础存档数据中写入糖果计时与幽灵宿主名单</summary>
  public override Godot.Collections.Dictionary SaveMapBase()
  {
    var data = base.SaveMapBase();
    data["candyTime"] = _candyTime;
    Godot.Collections.Array<string> hosts = new();
    var characters = TowerDefenseManager.Instance.characterRegistry.GetCleanCharactersList();
    for (int i = 0, n = characters.Count; i < n; i++)
      if (_possessed.Contains(characters[i].GetInstanceId()))
        hosts.Add(characters[i].Name.ToString());
    data["ghostHosts"] = hosts;
    return data;
  }

  /// <summary>读取基础存档数据，恢复糖果计时与幽灵宿主名单（宿主在角色节点恢复后按名查找）</summary>
  public override void LoadMapBase(Godot.Collections.Dictionary data)
  {
    base.LoadMapBase(data);
    // A save without the key starts the timer at zero.
    _candyTime = (double)data.GetValueOrDefault("candyTime", 0.0);
    if (!data.TryGetValue("ghostHosts", out var hostsVar))
      return;
    var container = TowerDefenseManager.GetCharacterNode();
    var names = hostsVar.AsGodotArray<string>();
    for (int i = 0, n = names.Count; i < n; i++)
    {
      // Names that match no node, or a missing container, are skipped, so those zombies can be
      // possessed again.
      var node = container?.GetNodeOrNull<TowerDefenseZombie>(names[i]);
      if (IsInstanceValid(node))
        _possessed.Add(node.GetInstanceId());
    }
  }
}
