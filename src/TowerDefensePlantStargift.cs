/*
 * When the explode component fires, the plant shows particles and, in single player or on the
 * host, leaves its cell and tries packets from its packet bank in random order until one
 * replacement spawns there. _Ready binds that handler and _ExitTree unbinds it. In multiplayer, a
 * successful spawn gets a sync id and is sent to the other players.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using PlantsVsZombies;
using static Global;

[Tool]
public partial class TowerDefensePlantStargift : TowerDefensePlant
{
    [Export] public string packetBank = "Stargift";
    
    private const string ShootingStars = "PlantShootingStars";
    /// <summary>
    /// GD.Randf returns a value in [0, 1), so on average 5 of every 100 openings try shooting stars
    /// first.
    /// </summary>
    private const float ShootingStarsChance = 0.05f;
    
    private ExplodeComponent _explodeComponent;
    
    public override void _Ready()
    {
        base._Ready();
        // Editor and preview instances never bind OpenGift.
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        if (_explodeComponent is { IsReleased: false })
            _explodeComponent.OnExplode += OpenGift;
    }

    public override void _ExitTree()
    {
        // Same check as the binding, so a released component is left untouched.
        if (_explodeComponent is { IsReleased: false })
            _explodeComponent.OnExplode -= OpenGift;
        base._ExitTree();
    }

    private void OpenGift()
    {
        _explodeComponent?.CreateParticlesEffect();
        // Clients only show particles and rely on the host's broadcast spawn.
        if (IsMultiplayerMode && !MultiPlayerManager.IsHost) return;
        if (!GodotObject.IsInstanceValid(cell) || !cell.characterList.Contains(this)) return;

        var packetList = GetGiftPackets();
        if (GD.Randf() < ShootingStarsChance)
            packetList.Insert(0, ShootingStars);

        // Read before RemoveCharacter so the replacement inherits the plant's state.
        var hypnotized = !UsesSandboxTeams && IsHypnotizedForSpawn;
        cell.RemoveCharacter(this);
        while (packetList.Count > 0)
        {
            // An inserted shooting-stars entry sits at index 0, so it is tried first. Otherwise
            // RandRange is inclusive, so 4 packets pick an index from 0 to 3.
            var index = packetList[0] == ShootingStars ? 0 : GD.RandRange(0, packetList.Count - 1);
            var packetId = packetList[index];
            packetList.RemoveAt(index);
            var replacementPacket = TowerDefensePlantPresentBox.CreateReplacementPacket(packetId, hypnotized);

            if (TowerDefensePlantPresentBox.TryGetReplacementTarget(replacementPacket, cell, true, out var suppressedTarget))
            {
                var newPlant = TowerDefensePlantPresentBox.SpawnReplacement(
                    replacementPacket,
                    cell,
                    suppressedTarget,
                    true,
                    EconomyOwnerAccountId,
                    true
                );
                // A failed spawn moves on to the next packet, and each tried packet is removed, so
                // the loop ends when the list is empty.
                if (!GodotObject.IsInstanceValid(newPlant)) continue;
                newPlant.CallDeferred("WakeUp");
                InheritSandboxTeam(newPlant);
            
                var control = TowerDefenseManager.CurrentControl;
                if (IsMultiplayerMode && GodotObject.IsInstanceValid(control))
                {
                    var syncId = control.GetNextSyncId();
                    control.RegisterSyncCharacter(syncId, newPlant);
                    MultiPlayerManager.Instance.SendSpawnCharacterAt(packetId, gridPos.X, gridPos.Y, syncId,
                        1.0, 1.0, hypnotized, 0.0, false, 0.0, 0.0, false, 0.0, "",
                        TowerDefensePlantPresentBox.CreateReplacementSpawnState(suppressedTarget, true), "");
                }
                break;
            }
        }
    }

    private List<string> GetGiftPackets()
    {
        // Invalid bank data yields an empty list, so only shooting stars can spawn.
        var packetData = TowerDefenseManager.GetPacketBankData(packetBank);
        var newList = new List<string>();
        if (GodotObject.IsInstanceValid(packetData))
        {
            foreach (var data in packetData.GetPacketList())
                newList.Add(data.AsString());
        }

        return newList;
    }
}
