/*
 * Runs one randomly chosen sub-event per trigger, with each item's chance proportional to its
 * weight. All three entry points pass into the static Run, which sums the weights, rolls a number
 * in that range and subtracts item weights until the roll reaches zero.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 抽卡事件 - 按权重随机执行子事件
/// TowerDefenseCharacterEventLuckyDraw - Lucky Draw event
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterEventLuckyDraw : TowerDefenseCharacterEventBase
{
    [Export] public Array<TowerDefenseCharacterEventLuckyDrawItem> eventList = [];

    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        Run(pos, target, eventList, null);
    }
    
    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        Run(pos, target, eventList, null);
    }
    
    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        Run(projectile.GlobalPosition, target, eventList, projectile);
    }

    public static void Run(Vector2 _pos, TowerDefenseCharacter _target, Array<TowerDefenseCharacterEventLuckyDrawItem> _eventList, TowerDefenseProjectile _projectile)
    {
        if (_eventList == null || _eventList.Count == 0) return;
        
        // 计算总权重
        var totalWeight = 0.0;
        foreach (var item in _eventList)
        {
            totalWeight += item.weight;
        }
        
        // A zero or negative total leaves nothing to choose, so no event runs.
        if (totalWeight <= 0) return;
        
        // Example: weights 1 and 3 give a total of 4; a roll of 2.5 becomes 1.5, then -1.5, so the
        // second item is picked.
        var roll = GD.Randf() * totalWeight;
        foreach (var item in _eventList)
        {
            if (item._event == null) continue;
            roll -= item.weight;
            if (roll <= 0)
            {
                // A null or freed projectile falls back to the position-based Execute.
                if (GodotObject.IsInstanceValid(_projectile))
                    item._event.ExecuteProject(_projectile, _target);
                else
                    item._event.Execute(_pos, _target);
                break;
            }
        }
    }
}
