using System.Linq;
using Godot;

/// <summary>
/// A map whose shaders (water, waves) run on the battle's clock instead of TIME, so they stand still
/// while the battle is paused and restart with it.
/// </summary>
public partial class TowerDefenseMapShaderTime : TowerDefenseMap
{
    public const string TimeParameter = "battle_time";

    private ShaderMaterial[] _materials = [];

    public override void _Ready() => _materials = CollectShaderMaterials(this);

    public override void _PhysicsProcess(double delta) => SetShaderTime(_materials);

    /// <summary>The shader materials of the map and of every canvas item below it.</summary>
    internal static ShaderMaterial[] CollectShaderMaterials(Node2D map) =>
        map.FindChildren("*", nameof(CanvasItem), true, false).Cast<CanvasItem>().Prepend(map)
            .Select(item => item.Material).OfType<ShaderMaterial>().Distinct().ToArray();

    internal static void SetShaderTime(ShaderMaterial[] materials)
    {
        var manager = TowerDefenseManager.Instance;
        double time = GodotObject.IsInstanceValid(manager) ? manager.runGameTime : 0;
        foreach (var material in materials)
            material.SetShaderParameter(TimeParameter, time);
    }
}
