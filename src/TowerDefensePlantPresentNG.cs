/*
 * Replaces this plant, when its explode component fires, with a random plant or zombie on the same
 * cell. Explode rolls an outcome with OutcomeFromRoll, and ResolveSpawn turns it into a
 * plant-or-zombie choice plus a hypnotized flag. It then gathers candidate packets from a bank,
 * picks one at random and spawns it through the TowerDefensePlantPresentBox helpers. In
 * multiplayer the host also registers and broadcasts the spawn.
 */
using Godot;
using System.Collections.Generic;
/// <summary>
/// 新游戏礼盒植物。
/// </summary>
[Tool]
public partial class TowerDefensePlantPresentNG : TowerDefensePlant
{
    private ExplodeComponent _explodeComponent;
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        _explodeComponent.OnExplode += Explode;
    }

    public override void _ExitTree()
    {
        // The comparison is false when the component is null, so editor instances skip
        // unsubscribing, and so does an already released component.
        if (_explodeComponent?.IsReleased == false)
        {
            _explodeComponent.OnExplode -= Explode;
        }
        base._ExitTree();
    }

    /// <summary>
    /// Buckets roll % 100 into 0–29 → 0, 30–49 → 1, 50–79 → 2 and 80–99 → 3, giving weights of 30,
    /// 20, 30 and 20 percent. For example, a roll of 1234 gives 34, which is outcome 1.
    /// </summary>
    public static int OutcomeFromRoll(uint roll)
    {
        uint pick = roll % 100;
        if (pick < 30) return 0;
        if (pick < 50) return 1;
        if (pick < 80) return 2;
        return 3;
    }

    public static int RollOutcome()
    {
        return OutcomeFromRoll(GD.Randi());
    }

    public static void ResolveSpawn(int outcome, bool boxOnZombieSide, out bool zombie, out bool hypnotized)
    {
        zombie = outcome >= 2;
        bool boxOnPlantSide = (outcome & 1) == 0;
        // For a plant-camp box, outcome 0 gives a normal plant, 1 a hypnotized plant, 2 a
        // hypnotized zombie and 3 a hostile zombie. A zombie-camp box inverts each flag.
        hypnotized = zombie ? boxOnZombieSide != boxOnPlantSide : boxOnZombieSide == boxOnPlantSide;
    }

    public void Explode()
    {
        // Only the authority rolls; -1 makes every other peer show particles and stop.
        int pickedOutcome = TowerDefenseManager.HasGameplayAuthority ? RollOutcome() : -1;
        _explodeComponent.CreateParticlesEffect();
        if (pickedOutcome < 0 || !GodotObject.IsInstanceValid(cell)) return;
        ResolveSpawn(pickedOutcome, camp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE, out bool zombie, out bool hypnotized);
        TowerDefensePacketBankData bank = !zombie
            ? TowerDefensePlantPresentBox.GetReplacementPlantBank("PlantPresentBox")
            : TowerDefenseManager.GetPacketBankData("GeneralZombie");
        if (!GodotObject.IsInstanceValid(bank)) return;
        Godot.Collections.Array saveKeys = zombie ? bank.GetZombieList() : bank.GetPlantList();
        Godot.Collections.Array<TowerDefensePacketConfig> packets = new();
        Dictionary<TowerDefensePacketConfig, TowerDefenseCharacter> targets = new();
        // The box leaves the cell before any candidate is checked, so it is gone even if no
        // replacement qualifies.
        cell.RemoveCharacter(this);
        foreach (Variant value in saveKeys)
        {
            if (value.AsString() is "PlantPresentNG" or "PlantLuckyBlover") continue;
            TowerDefensePacketConfig packet = TowerDefensePlantPresentBox.CreateReplacementPacket(value.AsString(), hypnotized);
            if (!GodotObject.IsInstanceValid(packet) || packet.characterConfig == null || packet.characterConfig.name == config.name) continue;
            if (packet.characterConfig is TowerDefenseZombieConfig boss && boss.physique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS) continue;
            if (hypnotized && packet.initArmor.Contains("SpecialHelmet")) continue;
            if (!TowerDefensePlantPresentBox.TryGetReplacementTarget(packet, cell, false, out TowerDefenseCharacter target)) continue;
            packets.Add(packet); targets[packet] = target;
        }
        if (packets.Count == 0) return;
        // Picks uniformly among the packets that found a target.
        TowerDefensePacketConfig outcome = packets[(int)(GD.Randi() % (uint)packets.Count)];
        TowerDefenseCharacter drop = TowerDefensePlantPresentBox.SpawnReplacement(outcome, cell, targets[outcome], false, default(EconomyAccountId), true);
        if (!GodotObject.IsInstanceValid(drop)) return;
        if (drop is TowerDefensePlant plant) plant.WakeUp();
        if (!Global.IsMultiplayerMode || !MultiPlayerManager.IsHost) return;
        TowerDefenseControlNew control = TowerDefenseManager.CurrentControl;
        int syncId = control.GetNextSyncId();
        control.RegisterSyncCharacter(syncId, drop);
        MultiPlayerManager.Instance.SendSpawnCharacterAt(outcome.saveKey, gridPos.X, gridPos.Y, syncId,
            1.0, 1.0, hypnotized, 0.0, false, 0.0, 0.0, false, 0.0, "", TowerDefensePlantPresentBox.CreateReplacementSpawnState(targets[outcome], false), "");
    }
}
