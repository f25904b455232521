using Godot;

/// <summary>
/// A grave (or chest, slime ...) standing on a cell; with the config's blocksPlanting nothing
/// can be planted there while it stands.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseGravestone : TowerDefenseCharacter
{
    public bool BlocksPlanting => config is TowerDefenseGravestoneConfig { blocksPlanting: true };

    public override void _Ready()
    {
        base._Ready();
        if (CachedEditorHint || !inGame)
            return;
        cell ??= TowerDefenseManager.GetMapCell(gridPos);
        cell?.AddCharacter(this);
    }

    public override void Destroy(bool freeInstance = true)
    {
        cell?.RemoveCharacter(this);
        base.Destroy(freeInstance);
    }
}
