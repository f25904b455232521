/*
 * Plays a one-shot bubble blow: it finds the sprite child by the configured name, falling back to
 * "Blow", grows it from start to end scale while fading alpha to zero, then frees itself. It frees
 * itself at once if no sprite is found or a required hit target is invalid.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseProjectileEffectBubbleBlow : TowerDefenseProjectileEffectBase
{
    [Export] public float duration = 0.5f;
    [Export] public float startScale = 0.25f;
    [Export] public float endScale = 1.25f;
    [Export] public string spriteNodeName = "Blow";
    [Export] public bool onlyOnCharacterHit = false;

    private Sprite2D _blowSprite;
    private bool _started;

    public override void _Ready()
    {
        if (onlyOnCharacterHit && !GodotObject.IsInstanceValid(target))
        {
            QueueFree();
            return;
        }

        _blowSprite = GetNodeOrNull<Sprite2D>(spriteNodeName);
        if (!GodotObject.IsInstanceValid(_blowSprite))
        {
            _blowSprite = GetNodeOrNull<Sprite2D>("Blow");
        }

        if (!GodotObject.IsInstanceValid(_blowSprite))
        {
            QueueFree();
            return;
        }

        PlaySpread();
    }

    private void PlaySpread()
    {
        if (_started)
        {
            return;
        }

        _started = true;

        // Clamps keep scale and time positive: startScale 0 becomes 0.001, duration 0 becomes 0.01
        // seconds.
        var from = Vector2.One * Mathf.Max(0.001f, startScale);
        var to = Vector2.One * Mathf.Max(0.001f, endScale);
        var time = Mathf.Max(0.01f, duration);

        _blowSprite.Scale = from;
        _blowSprite.Modulate = new Color(1f, 1f, 1f, 1f);

        var tween = CreateTween();
        tween.SetParallel(true);
        tween.TweenProperty(_blowSprite, "scale", to, time).From(from);
        tween.TweenProperty(_blowSprite, "modulate:a", 0f, time).From(1f);
        // Chain makes the free wait until both parallel tweens finish.
        tween.Chain().TweenCallback(Callable.From(FinishSpread));
    }

    private void FinishSpread()
    {
        QueueFree();
    }
}
