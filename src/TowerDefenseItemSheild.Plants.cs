using Godot;

// Shields that plants put up on cells.
public partial class TowerDefenseItemSheild
{
    /// <summary>
    /// Puts a shield of hp hitpoints on the cell, playing the look clip if it has one; a
    /// hypnotized plant's shield guards the zombie camp.
    /// </summary>
    public static TowerDefenseItemSheild CreateOnCellWithHP(TowerDefenseCellInstance cell, StringName look, double hp, bool hypnoses)
    {
        var manager = TowerDefenseManager.Instance;
        var parent = TowerDefenseManager.GetCharacterNode();
        if (manager == null || !IsInstanceValid(cell) || !IsInstanceValid(parent)
            || manager.CreateCharacter("ItemSheild", cell.gridPos) is not TowerDefenseItemSheild shield)
            return null;
        shield.Position = parent.ToLocal(TowerDefenseManager.GetMapCellPlantPos(cell.gridPos));
        shield.groundHeight = cell.GetGroundHeight();
        shield.cell = cell;
        shield.Ready += () =>
        {
            if (shield.instance != null && hp > 0)
                shield.instance.hitpoints = shield.instance.hitpointsSave = hp;
            if (IsInstanceValid(shield.sprite) && shield.sprite.HasClip(look))
            {
                shield.idleAnimeClip = look;
                shield.sprite.SetAnimation(look, true);
            }
            shield.showHealthComponent?.MarkDirty();
        };
        if (hypnoses)
            shield.EnsureSpawnHypnosis(true);
        cell.AddCharacter(shield);
        parent.AddChild(shield);
        return shield;
    }
}
