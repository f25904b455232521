/*
 * When its explode component fires, the pumpkin opens as a gift. It removes itself from its cell
 * and draws names from its packet bank in random order. It spawns the first name that finds a
 * valid replacement target in that cell, and in multiplayer it registers and broadcasts that
 * spawn. OpenGift is subscribed in _Ready and unsubscribed in _ExitTree, each only while the
 * component is not released.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefensePlantPresentPumpkin: TowerDefensePlant
{
	internal const string PacketName = "PlantPresentPumpkin";
	[Export] public string packetBank = "PresentPumpkin";
	private ExplodeComponent _explodeComponent;

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint() || editorPreviewMode)
		{
			return;
		}

		_explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
		BindBattlefieldAbilities();
	}

	protected override void BindBattlefieldAbilities()
	{
		if (_explodeComponent is not { IsReleased: false })
		{
			return;
		}

		_explodeComponent.OnExplode += OpenGift;
	}

	public override void _ExitTree()
	{
		if (_explodeComponent is { IsReleased: false })
		{
			_explodeComponent.OnExplode -= OpenGift;
		}

		base._ExitTree();
	}

	private void OpenGift()
	{
		_explodeComponent?.CreateParticlesEffect();
		// Particles play on every peer, but in multiplayer only the host spawns the gift, and only
		// while the pumpkin is still in a valid cell.
		if (Global.IsMultiplayerMode && !MultiPlayerManager.IsHost || !GodotObject.IsInstanceValid(cell) ||
			!cell.characterList.Contains(this))
		{
			return;
		}

		List<string> packetList = GetGiftPackets();
		bool hypnotized = !UsesSandboxTeams && IsHypnotizedForSpawn;
		// The pumpkin leaves the cell before any replacement target is looked up there.
		cell.RemoveCharacter(this);
		// Names are drawn at random without replacement: with a bank of A, B, C, if A finds no
		// target then B or C is tried next. The loop returns after the first valid spawn, so at
		// most one gift appears.
		while (packetList.Count > 0)
		{
			int packetIndex = GD.RandRange(0, packetList.Count - 1);
			string giftName = packetList[packetIndex];
			packetList.RemoveAt(packetIndex);

			TowerDefensePacketConfig giftPacket = TowerDefensePlantPresentBox.CreateReplacementPacket(giftName,
				hypnotized);
			if (!TowerDefensePlantPresentBox.TryGetReplacementTarget(giftPacket, cell, true, out TowerDefenseCharacter
					target))
			{
				continue;
			}

			TowerDefenseCharacter character = TowerDefensePlantPresentBox.SpawnReplacement(giftPacket, cell, target,
				true, EconomyOwnerAccountId, true);
			if (!GodotObject.IsInstanceValid(character))
			{
				continue;
			}

			character.CallDeferred("WakeUp");
			InheritSandboxTeam(character);
			TowerDefenseControlNew control = TowerDefenseManager.CurrentControl;
			if (Global.IsMultiplayerMode && GodotObject.IsInstanceValid(control))
			{
				int syncId = control.GetNextSyncId();
				control.RegisterSyncCharacter(syncId, character);
				Dictionary spawnState =
					TowerDefensePlantPresentBox.CreateReplacementSpawnState(target, hypnotized: true);
				// The gift is sent at the pumpkin's grid position with the sync id just registered
				// locally, so peers can match it to the same character.
				MultiPlayerManager.Instance.SendSpawnCharacterAt(giftName, gridPos.X, gridPos.Y, syncId, 1, 1,
					hypnotized, 0, spawnState: spawnState);
			}

			return;
		}
	}

	private List<string> GetGiftPackets()
	{
		TowerDefensePacketBankData bank = TowerDefenseManager.GetPacketBankData(packetBank);
		// If the bank is invalid, the list stays empty and OpenGift spawns nothing.
		List<string> values = [];
		if (GodotObject.IsInstanceValid(bank))
		{
			foreach (Variant packet in bank.GetPacketList())
			{
				values.Add(packet.AsString());
			}
		}

		return values;
	}
}
