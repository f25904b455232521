/*
 * When this gravestone is destroyed during play, it drops coins as falling items from its position
 * toward the ground below it. Each coin is tagged with the gravestone's grid cell. The drop is
 * random: a rare diamond, or else an even chance of one gold coin or five silver coins. Nothing
 * drops in the level editor scene while in editor mode.
 */
using Godot;

[Tool]
public partial class TowerDefenseGraveStoneTargetCoin : TowerDefenseGravestone
{
    public override async void DestroySet()
    {
        var position = GetLogicalGlobalPosition();
        var groundHeight = GetGroundHeight(position.Y);
        if (Global.IsEditor && SceneManager.CurrentScene == "LevelEditorStage")
        {
            return;
        }
        
        // GD.Randf returns a value in [0, 1], so this branch runs about 99.75% of the time, and
        // the other 0.25% gives the diamond.
        if (GD.Randf() > 0.0025)
        {
            if (GD.Randf() > 0.5)
            {
                // Each coin gets a random sideways speed between -50 and 50 and an upward speed of
                // -400, so the coins scatter before landing at groundHeight.
                var item = TowerDefenseManager.Instance.FallingObjectItemCreate(
                    ObjectManagerConfig.OBJECT.COIN_GOLD,
                    position,
                    groundHeight,
                    new Vector2((float)GD.RandRange(-50.0, 50.0), -400));
                if (GodotObject.IsInstanceValid(item))
                {
                    item.gridPos = gridPos;
                }
            }
            else
            {
                for (var i = 0; i < 5; i++)
                {
                    var item = TowerDefenseManager.Instance.FallingObjectItemCreate(
                        ObjectManagerConfig.OBJECT.COIN_SILVER,
                        position,
                        groundHeight,
                        new Vector2((float)GD.RandRange(-50.0, 50.0), -400));
                    if (GodotObject.IsInstanceValid(item))
                    {
                        item.gridPos = gridPos;
                    }
                }
            }
        }
        else
        {
            var item = TowerDefenseManager.Instance.FallingObjectItemCreate(
                ObjectManagerConfig.OBJECT.COIN_DIAMOND,
                position,
                groundHeight,
                new Vector2((float)GD.RandRange(-50.0, 50.0), -400));
            if (GodotObject.IsInstanceValid(item))
            {
                item.gridPos = gridPos;
            }
        }

        await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
    }
}
