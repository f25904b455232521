using Godot;

/// <summary>
/// A map that fades in when it enters the tree and runs its shaders on the battle's clock.
/// </summary>
public partial class TowerDefenseMapRevealShaderTime : TowerDefenseMapRevealOnEnter
{
    private ShaderMaterial[] _materials = [];

    public override void _Ready() => _materials = TowerDefenseMapShaderTime.CollectShaderMaterials(this);

    public override void _PhysicsProcess(double delta) => TowerDefenseMapShaderTime.SetShaderTime(_materials);
}
