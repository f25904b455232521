/*
 * Godot resource that adds a double interval, defaulting to 60, and a string array to the base
 * character config, both editable in the inspector.
 */
using Godot;
/// <summary>
/// 弹坑配置
/// </summary>
[GlobalClass]
[Tool]
public partial class TowerDefenseCraterConfig : TowerDefenseCharacterConfig
{
    /// <summary>
    /// 落入间隔
    /// </summary>
    [Export]
    public double dieDownTime = 60;

    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    [Export]
    public Godot.Collections.Array<string> dieDownFliters = new Godot.Collections.Array<string>();
}
