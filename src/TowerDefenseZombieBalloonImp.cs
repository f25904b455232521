using Godot;

/// <summary>
/// An imp under a balloon: it flies at balloonHeight over the plants.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseZombieBalloonImp : TowerDefenseZombie
{
    // The height it flies at (its ground height while the balloon holds).
    public const double balloonHeight = 80;
    // Just released in the field (thrown from an airship): it rises to its height first.
    public bool emerging;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;
        if (!emerging)
        {
            z = groundHeight;
            return;
        }
        var tween = CreateTween();
        tween.TweenMethod(Callable.From((double height) => z = height), 0.0, groundHeight, 1.0);
        tween.TweenCallback(Callable.From(() => emerging = false));
    }
}
