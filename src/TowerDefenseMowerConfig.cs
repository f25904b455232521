/*
 * Godot resource that adds one MowerConfig reference to the base character config.
 */
using Godot;
/// <summary>
/// 除草车配置
/// </summary>
[GlobalClass]
[Tool]
public partial class TowerDefenseMowerConfig : TowerDefenseCharacterConfig
{
    /// <summary>
    /// Stays null unless set in the editor or in code.
    /// </summary>
    [Export]
    public MowerConfig mowerConfig;
}
