/*
 * Chooses an item with probability proportional to its weight, using integer (Pick) or fractional
 * (PickF) weights; both return null for an empty list or non-positive total.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 带权选择机器
/// </summary>
[GlobalClass]
public partial class WeightPickMathine : RefCounted
{
    /// <summary>
    /// 带权选择一个物品
    /// </summary>
    public static WeightPickItemBase Pick(Array<WeightPickItemBase> items)
    {
        if (items.Count > 0)
        {
            // Weights are truncated to int, so 2.9 counts as 2.
            int weightTotal = 0;
            foreach (var item in items)
            {
                weightTotal += (int)item.weight;
            }

            if (weightTotal > 0)
            {
                // rd lies in 0..weightTotal-1; with weights 30 and 70 and rd 45, 45-30=15 stays,
                // then 15-70=-55 picks the second.
                int rd = (int)(GD.Randi() % (uint)weightTotal);
                foreach (var item in items)
                {
                    rd -= (int)(item.weight);
                    if (rd < 0)
                    {
                        return item;
                    }
                }
            }
            else
            {
                return null;
            }
        }


        return null;
    }

    public static WeightPickItemBase PickF(Array<WeightPickItemBase> items)
    {
        if (items.Count > 0)
        {
            double weightTotal = 0.0f;
            foreach (var item in items)
            {
                weightTotal += item.weight;
            }

            if (weightTotal > 0.0f)
            {
                // With weights 1.5 and 0.5 and Randf 0.6, rd is 1.2; 1.2-1.5=-0.3 picks the first.
                double rd = GD.Randf() * weightTotal;
                foreach (var item in items)
                {
                    rd -= (item.weight);
                    if (rd <= 0.0f)
                    {
                        return item;
                    }
                }
            }
            else
            {
                return null;
            }
        }


        return null;
    }


}
