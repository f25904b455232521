using Godot;

// Cell members used by the battle's ground objects and character events: the snail slime on the
// cell and the purify guard.
public partial class TowerDefenseCellInstance
{
    // The slime trail lying on this cell (one at most).
    public TowerDefenseSnailSlime SnailSlime { get; set; }

    private ulong _purifyFrame = ulong.MaxValue;

    /// <summary>
    /// Starts a purify on this cell; false when one already began in this physics frame, so a purify
    /// that hits several characters of one cell turns only one of them back into a plant.
    /// </summary>
    public bool TryBeginPurify()
    {
        var frame = Engine.GetPhysicsFrames();
        if (_purifyFrame == frame)
            return false;
        _purifyFrame = frame;
        return true;
    }

    // The purified character stayed as it was: the cell is free to purify again.
    public void CancelPurify() => _purifyFrame = ulong.MaxValue;
}
