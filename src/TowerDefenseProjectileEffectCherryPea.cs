using Godot;
using Godot.Collections;

/// <summary>
/// A cherry pea burst: num peas fly out evenly around the blast point, each striking the cell it
/// lands in with the effect's events.
/// </summary>
[GlobalClass]
public partial class TowerDefenseProjectileEffectCherryPea : TowerDefenseProjectileEffectBase
{
    [Export] public int num = 8;

    public override void _Ready()
    {
        if (!PrepareNetworkEffect() || NetworkVisualOnly)
            return;
        var manager = TowerDefenseManager.Instance;
        var origin = GlobalPosition - new Vector2(0, height);
        var step = manager != null ? manager.gridSize : new Vector2(80, 100);
        var hit = new Array<TowerDefenseCharacter>();
        for (int i = 0; i < num; i++)
        {
            float angle = Mathf.Tau * i / Mathf.Max(num, 1);
            var landing = origin + new Vector2(Mathf.Cos(angle) * step.X, Mathf.Sin(angle) * step.Y);
            // A character is struck by one pea only.
            foreach (var character in TowerDefenseExplode.CreateExplode(landing, new Vector2(0.5f, 0.5f), Eventlist, hit, camp, collisionFlag))
                hit.Add(character);
        }
    }
}
