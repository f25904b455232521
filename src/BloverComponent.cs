using System;
using Godot;

/// <summary>
/// A blover's gust: each "blow" of its clip blows flying enemies off the field; the clip plays as
/// often as the map says (OnBlowRepeated before each replay), then OnBlowOver.
/// </summary>
public class BloverComponent : CharacterComponentRuntime
{
    private int _blows;
    private bool _loop;

    public event Action OnBlowOver;
    public event Action OnBlowRepeated;

    private BloverComponentDefinition Definition => ComponentDefinition as BloverComponentDefinition;

    protected override void OnBound()
    {
        if (GodotObject.IsInstanceValid(Owner.sprite))
            Owner.sprite.OnAnimeCompleted += AnimeCompleted;
    }

    protected override void OnRuntimeReleased()
    {
        if (GodotObject.IsInstanceValid(Owner.sprite))
            Owner.sprite.OnAnimeCompleted -= AnimeCompleted;
    }

    public void PlayBlowAnimation(bool loop)
    {
        _loop = loop;
        if (GodotObject.IsInstanceValid(Owner.sprite) && Definition != null)
            Owner.sprite.SetAnimation(Definition.blowClip, loop);
    }

    /// <summary>One gust: every flying enemy that can be blown is blown away.</summary>
    public void RequestExecute()
    {
        var manager = TowerDefenseManager.Instance;
        if (IsReleased || !TowerDefenseManager.HasGameplayAuthority || !GodotObject.IsInstanceValid(manager))
            return;
        foreach (var value in manager.GetCampTarget(Owner.camp))
        {
            var target = value.As<TowerDefenseCharacter>();
            if (!GodotObject.IsInstanceValid(target) || target.IsDie() || target.IsHardControlImmune || target.instance == null
                || (target.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.BLOW) != 0
                || (target.instance.maskFlags & (int)TowerDefenseEnum.CHARACTER_COLLISION_FLAGS.OFF_GROUND_CHARACTRE) == 0
                || TowerDefenseManager.GetActiveMapNode()?.PreventsBlowAway(target) == true)
                continue;
            // A zombie is blown its own way (some resist); anything else just leaves the field.
            if (target is TowerDefenseZombie zombie)
                zombie.Blow();
            else
                target.Destroy();
        }
    }

    private void AnimeCompleted(string clip)
    {
        var definition = Definition;
        if (IsReleased || _loop || definition == null || clip != definition.blowClip)
            return;
        if (++_blows < TowerDefenseManager.GetMapBloverRepeatCount(Owner as TowerDefensePlant))
        {
            OnBlowRepeated?.Invoke();
            PlayBlowAnimation(false);
            return;
        }
        OnBlowOver?.Invoke();
    }
}
