using Godot;
using Godot.Collections;

/// <summary> A cob blast: hits the 3x3 cells around its position once it enters the tree. </summary>
[GlobalClass]
public partial class TowerDefenseProjectileEffectCobCannonExplode : TowerDefenseProjectileEffectBase
{
    [Export] public PackedScene explodeEffect;

    public void Init(Vector2I gridPos, TowerDefenseEnum.CHARACTER_CAMP camp, int collisionFlag)
    {
        this.gridPos = gridPos;
        this.camp = camp;
        this.collisionFlag = collisionFlag;
    }

    public override void _Ready()
    {
        EffectCreate();
        // A half-extent of 1.5 cells covers the blast cell and its eight neighbours.
        TowerDefenseExplode.CreateExplode(GlobalPosition, new Vector2(1.5f, 1.5f), Eventlist, new Array<TowerDefenseCharacter>(), camp, collisionFlag);
        QueueFree();
    }

    /// <summary> The blast's visuals only; callers use it alone where the gameplay runs elsewhere. </summary>
    public void EffectCreate()
    {
        Node2D parent = TowerDefenseManager.GetCharacterNode();
        // Peers call this on a blast never added to the tree, whose position is then its global one.
        Vector2 position = IsInsideTree() ? GlobalPosition : Position;
        if (explodeEffect == null || !IsInstanceValid(parent)
            || TowerDefenseManager.TryCreateEffectSceneOnceFast(explodeEffect, parent, gridPos, position, false))
            return;
        Node2D effect = explodeEffect.Instantiate<Node2D>();
        parent.AddChild(effect);
        effect.GlobalPosition = position;
    }
}
