/*
 * Credits magic sun when it is collected, choosing between the legacy path and account crediting,
 * and asks for auto-collect only when IsIZMMode is true.
 */
using Godot;

/// <summary>
/// 掉落物处理器：魔法阳光
/// </summary>
[GlobalClass]
public partial class MagicSunDropItemHandler : DropItemHandler
{
	public override void OnCollect(Vector2 pos, long value) 
	{
		// If a legacy context can be taken, the value goes through ApplyCollectedSun. Otherwise it
		// is added to the sun total directly.
		if (TryTakeLegacyCollection(out var context))
		{
			TowerDefenseManager.Instance.ApplyCollectedSun(context, value);
			return;
		}

		TowerDefenseManager.Instance.AddSun(value);
	}

	public override void OnCollect(DropItemCollectionContext context)
	{
		// Legacy-economy contexts go to DispatchLegacyCollection. All others use the shared
		// crediting in SunDropItemHandler.
		if (context.UsesLegacyLocalEconomy)
		{
			DispatchLegacyCollection(context);
			return;
		}

		SunDropItemHandler.ApplyAccountValue(context);
	}

    public override bool ShouldAutoCollect()
    {
        return TowerDefenseManager.Instance.IsIZMMode();
    }
}
