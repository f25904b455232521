/*
 * Generic entry for weighted picking: any Variant payload, a weight and an empty flag.
 */
using Godot;

/// <summary>
/// 带权选择物品
/// </summary>
[GlobalClass]
public partial class WeightPickItemBase:Resource
{
	public Variant item;

	public double weight = 100.0f;

	public bool empty = false;

	public WeightPickItemBase()
    {
    }

	/// <summary>
	/// Omitted arguments give weight 100 and empty false.
	/// </summary>
	public WeightPickItemBase(Variant _item, double _weight = 100.0, bool _empty = false)
	{
		this.item = _item;
		this.weight = _weight;
		this.empty = _empty;
	}
}
