using Godot;

// Zombie members that the battle's buffs call: the fear (turning round) and the visual slots.
public partial class TowerDefenseZombie
{
    // The slot where lobbed butter sits on the head (set in the zombie's scene); status visuals ride there too.
    [Export] public AdobeAnimateSlot ButterVisualSlot { get; set; }

    // Frightened: turned round and walking back the way it came.
    public bool isFrightened;

    // Zombies that bite while flying (a ".fly_attack" state) say so.
    public virtual bool CanBiteInFlight => false;

    /// <summary>Turns the zombie round when it becomes frightened, and back when the fear ends.</summary>
    public void SetFrightened(bool frightened)
    {
        if (isFrightened == frightened)
            return;
        isFrightened = frightened;
        if (IsInstanceValid(transformPoint))
            transformPoint.Scale = new Vector2(-transformPoint.Scale.X, transformPoint.Scale.Y);
        groundMoveComponent?.RefreshDirectionCache();
    }

    /// <summary>Outside the map's left and right edges, where a zombie walking back cannot go on.</summary>
    public bool IsOutsideReverseTravelBounds()
    {
        var map = TowerDefenseManager.GetMapFeature();
        if (!IsInstanceValid(map) || map.config == null)
            return false;
        var x = GetLogicalGlobalPosition().X;
        return x < map.config.edge.X || x > map.config.edge.Z;
    }

    private Color? _intimidationGhostModulate;

    /// <summary>The ghost a brave scaredy-shroom shows on a zombie it may frighten: a pale tint until removed.</summary>
    public void AddIntimidationGhost()
    {
        if (_intimidationGhostModulate != null || !IsInstanceValid(sprite))
            return;
        // Modulate, beside the buffs' tint that the sprite keeps in its SelfModulate.
        _intimidationGhostModulate = sprite.Modulate;
        sprite.Modulate = new Color(0.7f, 0.7f, 1f, 0.6f);
    }

    public void RemoveIntimidationGhost()
    {
        if (_intimidationGhostModulate is not Color color)
            return;
        _intimidationGhostModulate = null;
        if (IsInstanceValid(sprite))
            sprite.Modulate = color;
    }
}
