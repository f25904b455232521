/*
 * Serves as the base for battle features. Subclasses override the save and load hooks to persist
 * their own state, while the survival check and process lookup read shared battle state.
 */
using Godot;
using System.Collections.Generic;
using TowerDefense.Manager;

/// <summary>
/// 塔防战斗特性基类
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeature : TowerDefenseBattleComponentBase
{

    /// <summary>
    /// Reads isSurvival from the feature registered as "Wave", and yields false when no such
    /// feature exists.
    /// </summary>
    protected bool IsSurvivalBattle => GetFeature<TowerDefenseBattleFeatureWave>("Wave")?.isSurvival ?? false;
    public override void Destroy()
    {
        base.Destroy();
    }

    /// <summary>
    /// 保存属性
    /// </summary>
    public virtual Godot.Collections.Dictionary SaveFeature()
    {
        // An empty dictionary lets features that have no state still take part in saving.
        return new Godot.Collections.Dictionary();
    }
    /// <summary>
    /// 加载属性
    /// </summary>
    public virtual void LoadFeature(Godot.Collections.Dictionary _data, TowerDefenseLevelSaveConfigCSharp _owner)
    { }
    /// <summary>
    /// 获取进程
    /// </summary>
    public TowerDefenseBattleProcess GetProcess()
    {
        return control.process;
    }
}
