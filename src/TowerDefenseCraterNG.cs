/*
 * Reports a pending revival when in game, not destroyed and with weathering allowed; DieDown
 * spawns a weathered ZombieNecromancerG.
 */
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefenseCraterNG : TowerDefenseCrater
{
	public override bool HasPendingRevival =>
		inGame && !isDestroy && !weatheringDisabled;

	public override void DieDown()
	{
		SpawnWeatheredZombie("ZombieNecromancerG");
	}
} // class TowerDefenseCraterNG
