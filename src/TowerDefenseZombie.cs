using Godot;

/// <summary>
/// A zombie: it enters from the right and walks its row; its death is recorded for revivals.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseZombie : TowerDefenseCharacter
{
    [Export] public string walkAnimeClip = "Walk";
    // Retreating for the brain (it leaves the field instead of fighting on).
    public bool brainRetreating;

    public TowerDefenseZombie()
    {
        camp = TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE;
    }

    /// <summary>A zombie spawned by a retreating zombie retreats as well.</summary>
    public static void InheritBrainRetreat(TowerDefenseZombie zombie, TowerDefenseCharacter source)
    {
        if (GodotObject.IsInstanceValid(zombie) && source is TowerDefenseZombie sourceZombie && GodotObject.IsInstanceValid(sourceZombie))
            zombie.brainRetreating = sourceZombie.brainRetreating;
    }

    /// <summary>Starts walking: enters the walk state (WalkEntered).</summary>
    public virtual void Walk() => SendStateEvent("ToWalk");

    /// <summary>A spawned zombie (risen, dropped, replaced) sets off.</summary>
    public void WalkReady()
    {
        if (!die && !nearDie && !isDestroy)
            Walk();
    }

    public override void DestroySet()
    {
        if (inGame && IsInstanceValid(packet))
            BattleEventBus.Instance?.EmitCharacterDestroy(packet, GlobalPosition, gridPos, camp,
                IsInstanceValid(transformPoint) ? transformPoint.Scale.Y : 1.0, instance?.hitpointScale ?? 1.0, brainRetreating);
    }
}
