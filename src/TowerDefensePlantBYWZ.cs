/*
 * Plant that, when its explode component raises OnExplode, plays a sound and spawns a random
 * packet config picked from the white and original packet types through a cost lookup with limit
 * 100. Outside the editor, _Ready subscribes the handler. _ExitTree unsubscribes it only while the
 * component exists and is unreleased.
 */
using System;
using Godot;
using Godot.Collections;
using Vector2 = Godot.Vector2;

[Tool]
public partial class TowerDefensePlantBYWZ : TowerDefensePlant
{
    ExplodeComponent _explodeComponent;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }
        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        _explodeComponent.OnExplode += Explode;
    }
    public override void _ExitTree()
    {
        base._ExitTree();
        // A null component gives null here, which does not equal false, so the editor case is
        // skipped.
        if (_explodeComponent?.IsReleased == false)
        {
            _explodeComponent.OnExplode -= Explode;
        }
    }
    
    public void Explode()
    {
        AudioManager.Instance.AudioPlay("Diamond", AudioManagerEnum.TYPE.SFX);
        var packetConfig = new Array<TowerDefenseEnum.PACKET_TYPE>()
        {
            TowerDefenseEnum.PACKET_TYPE.WHITE, TowerDefenseEnum.PACKET_TYPE.ORIGINAL
        }.Pipe(x=>TowerDefenseManager.GetPacketConfigCostLowerWithTypeList(100,x))
            .PickRandom();
        if (instance.hypnoses)
        {
            // Hypnotized plants mark a runtime copy with overrideHypnoses; a null pick stays null,
            // IsInstanceValid fails and no packet spawns.
            packetConfig = packetConfig?.CreateSpawnRuntimeCopy();
            if (!IsInstanceValid(packetConfig))
            {
                return;
            }
            packetConfig.overrideHypnoses = true;
        }
        SpawnPacket(packetConfig, GetLogicalGlobalPosition(),
            exitMapDuration: 15);
    }
}
