/*
 * Credits collected sun either through a taken legacy context or straight to the sun total.
 * ApplyAccountValue is also used by the magic and QX handlers.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 掉落物处理器：阳光
/// </summary>
[GlobalClass]
public partial class SunDropItemHandler : DropItemHandler
{
    public override void OnCollect(Vector2 pos, long value) 
	{
		if (TryTakeLegacyCollection(out var context))
		{
			TowerDefenseManager.Instance.ApplyCollectedSun(context, value);
			return;
		}

		TowerDefenseManager.Instance.AddSun(value);
	}

	public override void OnCollect(DropItemCollectionContext context)
	{
		if (context.UsesLegacyLocalEconomy)
		{
			DispatchLegacyCollection(context);
			return;
		}

		ApplyAccountValue(context);
	}

	/// <summary>
	/// Returns false without crediting when no valid manager instance exists.
	/// </summary>
	public static bool ApplyAccountValue(DropItemCollectionContext context)
	{
		var manager = TowerDefenseManager.Instance;
		if (!GodotObject.IsInstanceValid(manager)) return false;
		var applied = manager.ApplyCollectedSun(context, context.Value);
		// A rejected credit is only logged as a warning, and the false result is passed back to
		// the caller.
		if (!applied)
		{
			GD.PushWarning($"Sun collection rejected for unregistered account {context.AccountId}.");
		}
		return applied;
	}
}
