using System.Collections.Generic;
using Godot;

public partial class TowerDefenseCharacterEventHurt
{
    /// <summary>
    /// Run for one blast over several characters: a cell shield among them is hurt only the first
    /// time (hitCellShields keeps the shields hit so far).
    /// </summary>
    public static void RunTrackingCellShield(Vector2 pos, TowerDefenseCharacter target, double num, int damageFlags, bool playAudio,
        HashSet<TowerDefenseItemSheild> hitCellShields)
    {
        if (target is TowerDefenseItemSheild shield && !hitCellShields.Add(shield))
            return;
        Run(pos, target, num, damageFlags, playAudio);
    }
}
