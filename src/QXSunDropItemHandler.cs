/*
 * Handles collected QX sun the same way as plain sun, and asks for auto-collect only in IZM mode.
 */
using Godot;

/// <summary>
/// 掉落物处理器：奇迹阳光
/// </summary>
[GlobalClass]
public partial class QXSunDropItemHandler : DropItemHandler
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
		// If the context uses the legacy local economy, it is dispatched that way. Otherwise the
		// value is credited to its account through SunDropItemHandler.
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
