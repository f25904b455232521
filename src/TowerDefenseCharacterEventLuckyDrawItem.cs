using Godot;

/// <summary>
/// 抽卡条目 - 事件与权重的配对
/// TowerDefenseCharacterEventLuckyDrawItem - Lucky Draw item (event + weight pair)
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterEventLuckyDrawItem : Resource
{
    [Export] public TowerDefenseCharacterEventBase _event;
    /// <summary>
    /// Relative chance: only its share of the summed weights matters.
    /// </summary>
    [Export] public double weight = 1.0;
}
