using System;
using Godot;
using Godot.Collections;

/// <summary>
/// The data of a character (plant, zombie, item ...) that its packet spawns.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterConfig : Resource
{
    [Flags]
    public enum ElementFlags
    {
        Water = 1 << 0,
    }

    [Export] public string name = "";
    [Export] public double hitpoints = 300;
    [Export] public double hitpointsNearDeath;
    // CHARACTER_COLLISION_FLAGS bits: what the character's attacks reach, and what it is.
    [Export] public int collisionFlags = 1;
    [Export] public int maskFlags = 1;
    // CHARACTER_PHYSIQUE_TYPE bits.
    [Export] public int physiqueTypeFlags;
    [Export] public ElementFlags elementFlags;
    // Buff flags the character is immune to.
    [Export] public int unUseBuffFlags;
    // "Day" for a nocturnal character, which sleeps by day.
    [Export] public string sleepTime = "";
    // The cells it can be placed on, and the one it turns the cell into (NOONE: unchanged).
    [Export] public Array<TowerDefenseEnum.PLANTGRIDTYPE> plantGridType = new();
    [Export] public TowerDefenseEnum.PLANTGRIDTYPE plantGridOverrideType = TowerDefenseEnum.PLANTGRIDTYPE.NOONE;
    // Damage of one smash (a zombie's crush or stomp), and whether an imitater may copy it.
    [Export] public double smashAttack = 1800;
    [Export] public bool canImitate = true;
}
