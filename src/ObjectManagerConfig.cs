using Godot;

/// <summary>
/// The scene of each pooled object kind (drops, suns, coins, splashes).
/// </summary>
[GlobalClass]
public partial class ObjectManagerConfig : Resource
{
    public enum OBJECT
    {
        NOONE,
        COIN_SILVER,
        COIN_GOLD,
        COIN_DIAMOND,
        COIN_GOLD_SHARD,
        COIN_LUCKY_BAG,
        COIN_TQ,
        COIN_YB1,
        COIN_YB2,
        SUN_JALAPENO,
        SUN_DOOM,
        SUN_ICE,
        SUN_BRAIN,
        SUN_QX,
        SUN_MAGIC,
        PARTICLES_SPLASH,
        GARDEN_PLANT,
        GARDEN_CHOCOLATE,
    }

    [Export] public Godot.Collections.Dictionary<OBJECT, PackedScene> scenes = new();
}
