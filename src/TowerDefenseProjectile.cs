using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The projectile as the character events, hurt hooks and target queries see it. BulletField keeps
/// one proxy of it and fills it from a bullet slot before each event call.
/// </summary>
public partial class TowerDefenseProjectile : Node2D
{
    public TowerDefenseProjectileConfig config;
    public TowerDefenseEnum.CHARACTER_CAMP camp;
    public int collisionFlags;
    public Vector2I gridPos;
    public double height;
    public TowerDefenseEnum.CHARACTER_HEIGHT projectileHeight;
    public Vector2 velocity;
    public float speed;
    public int fireDirX;

    public double damage;
    public int damageFlags;
    public int fireMethodFlags;
    public int penetrateNum;
    public TowerDefenseCharacter fireCharacter;
    public TowerDefenseCharacter target;
    public ValriLioProjectileSource Attribution { get; set; }

    public bool checkAll;
    public bool useFall;
    public bool useGravity;
    public double z;
    public double ySpeed;
    public bool catapultOpen;
    public bool isGround;
    public bool hitOver;
    public bool blocked;
    /// <summary> A suppressed projectile shows its hit effect but applies no gameplay. </summary>
    public bool suppressGameplay;

    public Variant metaData;
    public BulletFieldStoredProjectile[] eventProjectiles;

    public Node2D projectileBodyNode;
    public Node2D shadowSprite;
}
