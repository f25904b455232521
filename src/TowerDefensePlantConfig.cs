using Godot;
using Godot.Collections;

[GlobalClass, Tool]
public partial class TowerDefensePlantConfig : TowerDefenseCharacterConfig
{
    // Offsets of the further cells a big plant covers beside its anchor cell.
    [Export] public Array<Vector2I> extendGrid = new();
    [Export] public Vector2 placementAnimeScale = Vector2.One;
    // Only summoned by other characters, never planted from a packet.
    [Export] public bool summonOnly;
}
