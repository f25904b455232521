/*
 * One editor-set entry pairing an object type with its pick weight and empty flag.
 */
using Godot;


/// <summary>
/// 落物权重
/// </summary>
[GlobalClass]
public partial class FallingObjectWeightItemConfig : Resource
{
	[Export]
	public ObjectManagerConfig.OBJECT item;


	[Export]
	public int weight = 100;

    [Export]
    public bool empty;
}
