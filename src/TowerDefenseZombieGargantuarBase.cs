using Godot;

/// <summary>
/// A gargantuar: it smashes what stands in its way with one blow per swing (the clip's "smash"
/// event) and can throw (its Throw clip; what it throws is the subclass's).
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseZombieGargantuarBase : TowerDefenseZombie
{
    [Export] public string throwAnimeClip = "Throw";

    // Its attack state swings once per smash clip instead of eating.
    public TowerDefenseZombieGargantuarBase()
    {
        attackAnimeClip = "Smash";
        useAttackDps = false;
    }

    /// <summary>Plays the throw clip; the subclass acts on its "throw" event.</summary>
    public void Fire()
    {
        if (!IsDie() && IsInstanceValid(sprite))
            sprite.SetAnimation(throwAnimeClip, false);
    }

    public override void AttackProcessing(double delta)
    {
        // A swing is never cut off: the state is left when its clip ends.
        if (IsInstanceValid(sprite) && sprite.clip == attackAnimeClip && !sprite.clipOver)
        {
            sprite.timeScale = timeScale;
            return;
        }
        base.AttackProcessing(delta);
    }

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        if (command == "smash" && TowerDefenseManager.HasGameplayAuthority && !IsDie() && attackComponent is { IsReleased: false } attack
            && config is TowerDefenseZombieConfig zombieConfig)
            attack.SmashAttack(zombieConfig.smashAttack);
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        if (IsDie())
            return;
        if (clip == attackAnimeClip)
            Walk();
        else if (clip == throwAnimeClip)
            WalkEntered();
    }
}
