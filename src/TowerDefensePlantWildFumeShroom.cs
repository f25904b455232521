/*
 * Fume plant that, on each attack event, restarts one wave of fire particles and then executes its
 * attack once for each of five check-area shapes in turn. _Ready fetches the attack component and
 * the twenty emitters, and stretches the shapes before subscribing Attack to OnAttack. _ExitTree
 * unsubscribes under the same guard.
 */
using Godot;

[Tool]
[ScriptPath("res://Asset/Anime/Character/Plant/Other/WildFumeShroom/Scene/TowerDefensePlantWildFumeShroom.cs")]
public partial class TowerDefensePlantWildFumeShroom : TowerDefensePlant
{
    private AttackComponent _attackComponent;
    private int _fireWave = 0;
    /// <summary>
    /// The twenty emitters form four waves of five, so wave w uses indices w*5 through w*5+4.
    /// </summary>
    private readonly GpuParticles2D[] _fireParticles = new GpuParticles2D[20];
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint() || editorPreviewMode)
        {
            return;
        }
        //检测组件
        {
            _attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
        }
        //绑定粒子
        for (int i = 0; i < _fireParticles.Length; i++)
        {
            _fireParticles[i] = GetNode<GpuParticles2D>($"SpriteGroup/TransformPoint/WildFumeShroom/MuzzleSlot/Marker2D/FireParticles{i}");
        }
        for (int i = 0; i < 5; i++)
        {
            // Each of the five segments is made 6.5 map grid cells long along X.
            _attackComponent.SetCheckAreaSegmentLengthX(i, TowerDefenseManager.Instance.GetMapGridSize().X * 6.5f);
        }

        BindBattlefieldAbilities();
    }
    private void Attack()
    {
        for (int i = 0; i < 5; i++)
        {
            _fireParticles[_fireWave * 5 + i].Restart();
        }
        // The wave index cycles 0,1,2,3,0, so the attack after wave 3 (indices 15-19) restarts
        // from index 0.
        _fireWave = (_fireWave + 1) % 4;
        AudioManager.Instance.AudioPlay("Fume", AudioManagerEnum.TYPE.SFX);
        // Only shape i is enabled on each pass, which gives five separate attack executions, one
        // per shape.
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 5; j++)
            {
                _attackComponent.SetCheckAreaShapeEnabled(j, j == i);
            }
            _attackComponent.AttackEventExecute();
        }
        // Leaves all five shapes enabled again once the passes are done.
        for (int i = 0; i < 5; i++)
        {
            _attackComponent.SetCheckAreaShapeEnabled(i, true);
        }
    }
    protected override void BindBattlefieldAbilities()
    {
        if (_attackComponent != null && !_attackComponent.IsReleased)
        {
            _attackComponent.OnAttack += Attack;
        }
    }
    public override void _ExitTree()
    {
        // This guard matches the one in BindBattlefieldAbilities, so the handler is only removed
        // where it could have been added.
        if (_attackComponent != null && !_attackComponent.IsReleased)
        {
            _attackComponent.OnAttack -= Attack;
        }
        base._ExitTree();
    }
}
