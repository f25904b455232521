using Godot;
using Godot.Collections;

/// <summary>
/// A projectile kind: its look, damage, flight flags and what happens when it hits.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefenseProjectileConfig : Resource
{
    [Export] public string name = "";
    [Export] public StringName skinName = "Default";
    [Export] public PackedScene projectileScene;
    [Export] public Texture2D projectileTexture;
    [Export] public Vector2 scale = Vector2.One;
    // Collider size; the shadow scales with it too.
    [Export] public Vector2 size = new(20, 20);
    // Base rotation of the sprite, and its spin speed; or it turns with the flight direction.
    [Export] public float spriteRotation;
    [Export] public float rotateScale;
    [Export] public bool rotateFollowVelocity;

    [Export] public double baseDamage = 20;
    // Share of the damage that reaches the target.
    [Export] public double hitPesontage = 1;
    // Apex height of a catapult arc.
    [Export] public double catapultHeight = 150;
    // PROJECTILE_DAMAGE_FLAG and PROJECTILE_FIRE_METHOD_FLAG bits.
    [Export] public int damageFlags = (int)TowerDefenseEnum.PROJECTILE_DAMAGE_FLAG.HITSHIELD;
    [Export] public int fireMethodFlags = (int)TowerDefenseEnum.PROJECTILE_FIRE_METHOD_FLAG.SHOOTER;
    // Targets a penetrating shot may pass; -1 for no limit.
    [Export] public int penetrateNum = -1;
    // Different targets a tracking shot may hit before it stops.
    [Export] public int trackHitLimit = 1;
    // Frames between two target searches of a tracking shot.
    [Export] public int trackSearchInterval = 5;
    [Export] public bool hitBody;
    [Export] public bool hitSameCampZombie;
    [Export] public bool stopOnVehicle;
    [Export] public bool useDurabilityBlockingSweep;
    [Export] public double durabilityBlockingThreshold;

    // Range damage around the hit point; explosion damage is what explosion-immune targets ignore.
    [Export] public bool useRange;
    // Range area, in cells.
    [Export] public Vector2 rangeSize = Vector2.One;
    [Export] public bool UsesExplosionDamage { get; set; }

    [Export] public Array<TowerDefenseCharacterEventBase> hitTargetEventList = new();
    [Export] public Array<TowerDefenseCharacterEventBase> hitCharacterEventList = new();
    [Export] public Array<TowerDefenseCharacterEventBase> hitGroundEventList = new();
    [Export] public Array<ProjectileBehaviorDefinition> behaviors = new();
    [Export] public Array<StringName> behaviorIds = new();

    [Export] public PackedScene hitEffect;
    [Export] public PackedScene splatScene;
    // "Sprite" when splatScene is a one-shot sprite effect.
    [Export] public string splatSceneType = "";
    [Export] public string splatAudio = "SplatNormal";
}
