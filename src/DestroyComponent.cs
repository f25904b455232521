using Godot;

/// <summary>
/// Removes its character: at once, or by a fall through the clouds (sky maps) that ends out of
/// sight.
/// </summary>
public class DestroyComponent : CharacterComponentRuntime
{
    private const double CloudFallTime = 0.6;
    private const float CloudFallDepth = 300f;

    public void Destroy(bool freeInstance)
    {
        if (!Owner.isDestroy)
            Owner.Destroy(freeInstance);
    }

    /// <summary>Drops the character from origin down through the clouds, fading, then removes it.</summary>
    public void CloudFallDestroy(Vector2 origin)
    {
        if (Owner.isDestroy)
            return;
        Owner.SetHitBoxEnabled(false);
        Owner.GlobalPosition = origin;
        TowerDefenseManager.GetActiveMapNode()?.PlaySquashFallEffect(Owner, origin);
        var tween = Owner.CreateTween().SetParallel();
        tween.TweenProperty(Owner, "global_position:y", origin.Y + CloudFallDepth, CloudFallTime).SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
        tween.TweenProperty(Owner, "modulate:a", 0f, CloudFallTime);
        tween.Chain().TweenCallback(Callable.From(() => Destroy(true)));
    }
}
