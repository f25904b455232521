using Godot;
using Godot.Collections;

/// <summary>
/// A scene a projectile leaves behind (hit effects, splashes, blasts): it knows the cell, camp,
/// collision flags, target and height of the hit that made it.
/// </summary>
[GlobalClass]
public partial class TowerDefenseProjectileEffectBase : Node2D
{
    [Export] public int collisionFlag;
    [Export] public Array<TowerDefenseCharacterEventBase> Eventlist = new();

    public Vector2I gridPos;
    public TowerDefenseEnum.CHARACTER_CAMP camp;
    public TowerDefenseCharacter target;
    /// <summary> Ground height under the hit; the effect is drawn this far above its position. </summary>
    public float height;
    public bool suppressDeathrattles;
    public string projectileSkinName;

    /// <summary> Whether the effect still has hits to deal, so the battle can wait for it. </summary>
    public virtual bool HasPendingAttack => false;
    /// <summary> Non-empty for effects that peers without gameplay authority replay as visuals. </summary>
    public virtual string NetworkEffectId => "";
    /// <summary> This copy only shows the effect; the gameplay runs on the authority. </summary>
    public bool NetworkVisualOnly { get; set; }

    public void Init(Vector2I gridPos, TowerDefenseEnum.CHARACTER_CAMP camp, int collisionFlag, TowerDefenseCharacter target, double height)
    {
        this.gridPos = gridPos;
        this.camp = camp;
        this.collisionFlag = collisionFlag;
        this.target = target;
        this.height = (float)height;
    }

    /// <summary>
    /// Without gameplay authority only a networked effect stays, as visuals; any other copy is
    /// freed and false returned.
    /// </summary>
    public bool PrepareNetworkEffect()
    {
        if (TowerDefenseManager.HasGameplayAuthority) return true;
        if (string.IsNullOrEmpty(NetworkEffectId))
        {
            QueueFree();
            return false;
        }
        NetworkVisualOnly = true;
        return true;
    }
}
