// Item members that the spikeball calls.
public partial class TowerDefenseItem
{
    // The zombie the item is aimed at or used on.
    public TowerDefenseZombie targetZombie;

    /// <summary>Its host is gone: the item leaves without dying (no death effects or drops).</summary>
    public void SilentlyRemoveAsOrphan() => RemoveWithoutDeath();
}
