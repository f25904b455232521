using Godot;
using System;

/// <summary>
/// 变化类投射物配置资源类
/// 用于定义投射物变化的行为规则
/// </summary>
[GlobalClass]
public partial class ChangeProjectileConfig : Resource
{
	/// <summary>
	/// 改变列表，每个元素是一个独立改变行为的配置
	/// </summary>
	[Export] public Godot.Collections.Array<ChangeProjectileSingleConfig> changeList;
}
