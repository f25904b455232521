using Godot;

// Save and network state hooks that subclasses fill with what is special to them.
public partial class TowerDefenseCharacter
{
    // Per-spawn changes handed in by the spawner (level events, waves, bungee payloads).
    [Export] public TowerDefenseCharacterOverride @override;

    /// <summary>Hitpoints of the body and all armour still worn.</summary>
    public double GetTotalHitPoint()
        => instance == null ? 0 : instance.GetProjectileDamageableDurability(0);

    public virtual Godot.Collections.Dictionary ExportVariantSave() => new();
    public virtual void ImportVariantSave(Godot.Collections.Dictionary data) { }

    public virtual Godot.Collections.Dictionary ExportNetworkSpecialState() => new();
    public virtual void ImportNetworkSpecialState(Godot.Collections.Dictionary data) { }
    // Bumped by subclasses whenever their special state changes, so the host resends it.
    public virtual int GetNetworkSpecialStateRevision() => 0;
}
