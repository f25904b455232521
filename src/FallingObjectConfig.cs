/*
 * Picks one falling object type at random, weighted by the entries set in the editor.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 落物
/// </summary>
[GlobalClass]
public partial class FallingObjectConfig : Resource
{
    [Export]
    public Array<FallingObjectWeightItemConfig> weightItem = new Array<FallingObjectWeightItemConfig>();


    /// <summary>
    /// Wraps each entry's enum as an int Variant, passes the list to WeightPickMathine.Pick, then
    /// casts the chosen item back to the enum.
    /// </summary>
    public ObjectManagerConfig.OBJECT Pick()
    {
        Array<WeightPickItemBase> objs = new Array<WeightPickItemBase>();
        foreach (var weightItemLoop in weightItem)
        {
            objs.Add(new WeightPickItemBase((int)weightItemLoop.item, weightItemLoop.weight, weightItemLoop.empty));
        }

        return (ObjectManagerConfig.OBJECT)WeightPickMathine.Pick(objs).item.AsInt32();
    }
}
