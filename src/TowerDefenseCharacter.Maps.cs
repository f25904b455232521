using Godot;

// Members of the base character that the maps' own rules read.
public partial class TowerDefenseCharacter
{
    // The ground shadow sprite of a character drawn without a ShadowComponent; the cloud map drops
    // a squashed unit from it.
    [Export] public Node2D shadowSprite;
}
