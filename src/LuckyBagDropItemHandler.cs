/*
 * Counts lucky-bag pickups on the handler and grants a reward at set counts; Reset sets the count
 * back to zero.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// 掉落物处理器：幸运袋（按拾取次数发放随机奖励）
/// </summary>
[GlobalClass]
public partial class LuckyBagDropItemHandler : DropItemHandler
{
	public int LuckyBagNum;
	
	public override void OnCollect(Vector2 pos, long value) 
	{
		LuckyBagNum ++;
		switch (LuckyBagNum)
		{
			// At the 10th pickup, 100 sun is created at the pickup point with gravity movement and
			// a random horizontal component between -50 and 50.
			case 10:
				TowerDefenseManager.Instance.SunCreate(pos, 100, TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY, 10,
				new Vector2((float)GD.RandRange(-50.0, 50.0), -400), 980);
				break;
			case 30:
				// Picks one random config from those returned for cost limit 300 and the white and
				// original packet types.
				TowerDefenseManager.Instance.SpawnPacket(
				TowerDefenseManager.GetPacketConfigCostUpperWithTypeList(300, [TowerDefenseEnum.PACKET_TYPE.WHITE, TowerDefenseEnum.PACKET_TYPE.ORIGINAL]).PickRandom(),
				pos, 15);
				break;
			case 60:
				TowerDefenseManager.Instance.SpawnPacket(TowerDefenseManager.GetPacketConfigCostUpper(0, TowerDefenseEnum.PACKET_TYPE.GOLD).PickRandom(),
				   pos, 15);
				break;
			case 100:
				TowerDefenseManager.Instance.SunCreate(pos, 1000, TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY, 10,
				new Vector2((float)GD.RandRange(-50.0, 50.0), -400), 980);
				break;
		}
		// Above 100, each multiple of 100 spawns count/100 gold packets: 200 gives two, 300 gives
		// three. The 100th pickup is handled only by the switch.
		if(LuckyBagNum > 100 && LuckyBagNum % 100 == 0)
		{
			for (int i = 0; i < LuckyBagNum / 100; i++)
			{
				TowerDefenseManager.Instance.SpawnPacket(TowerDefenseManager.GetPacketConfigCostUpper(0,
					TowerDefenseEnum.PACKET_TYPE.GOLD).PickRandom(),
					pos, 15);
			}
		}
	}


    public override void Reset() 
	{
		LuckyBagNum = 0;
	}
}
