using System.Linq;
using Godot;

// Cell queries the zombies make.
public partial class TowerDefenseCellInstance
{
    // The cover plant (pumpkin) of the cell, which a landing zombie smashes first.
    public TowerDefenseCharacter GetSurround() => characterSurround;

    // The shield item standing on the cell in front of its plants, if any.
    public TowerDefenseItemSheild itemShield => characterList.OfType<TowerDefenseItemSheild>().FirstOrDefault(GodotObject.IsInstanceValid);

    /// <summary>A living light plant (plantern) stands in the cell: hidden ghosts are seen there.</summary>
    public bool HasLight() => characterList.Any(c => GodotObject.IsInstanceValid(c) && !c.IsDie() && c.instance != null
        && (c.instance.physiqueTypeFlags & (int)TowerDefenseEnum.CHARACTER_PHYSIQUE_TYPE.LIGHT) != 0);
}
