/*
 * A plant whose attack component triggers Attack, which spawns a projectile-effect scene at the
 * plant's logical position. Exported settings are kept in backing fields and pushed into the fire
 * and attack components once _Ready has resolved them. The OnAttack subscription made in _Ready is
 * removed in _ExitTree, and saves round-trip both settings.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantGloompult : TowerDefensePlant
{
    /// <summary>
    /// 攻击与发射间隔
    /// </summary>
    [Export] public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Before the node is ready, or while running in the editor, only the backing field
            // changes; _Ready reapplies it.
            if (!IsNodeReady() || fireComponent is null || attackComponent is null) return;
            if (fireComponent is { IsReleased: false })
            {
                // One interval drives both the fire and the attack cadence, narrowed to float.
                fireComponent.fireInterval = (float)value;
            }

            if (attackComponent?.IsReleased == false)
            {
                attackComponent.attackInterval = (float)value;
            }
        }
    }

    /// <summary>
    /// 每次发射数量
    /// </summary>
    [Export] public int fireNum
    {
        get => _fireNum;
        set
        {
            _fireNum = value;
            if (!IsNodeReady() || fireComponent is null) return;
            if (fireComponent is { IsReleased: false })
            {
                fireComponent.fireNum = value;
            }
        }
    }

    private FireComponent fireComponent;
    private AttackComponent attackComponent;

    private const string TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM = "uid://bto1eksfijahm";
    private double _fireInterval = 3;
    private int _fireNum = 1;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        // Resolved only at runtime; in the editor both stay null, which the setter guards rely on.
        fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
        // Reassigning through the setters pushes any values set before readiness into the
        // components.
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        BindBattlefieldAbilities();
        attackComponent.SetCheckAreaGridRadius(Vector2I.One);
    }

    protected override void BindBattlefieldAbilities()
    {
        if (attackComponent?.IsReleased == false)
        {
            attackComponent.OnAttack += Attack;
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (attackComponent?.IsReleased == false)
        {
            attackComponent.OnAttack -= Attack;
        }
    }


    public void Attack()
    {
        var node = GD.Load<PackedScene>(TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM)
            .Instantiate<TowerDefenseProjectileEffectBase>();
        // Null is passed as the fourth argument; the effect receives the plant's grid cell, camp,
        // collision flags and ground height.
        node.Init(gridPos, camp, config.collisionFlags, null, groundHeight);
        node.GlobalPosition = GetLogicalGlobalPosition();
        TowerDefenseManager.GetCharacterNode().AddChild(node);
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary()
        {
            ["fireNum"] = fireNum,
            ["fireInterval"] = fireInterval,
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Defaults match the field initializers, so a save lacking a key restores one per fire and
        // a 3-second interval.
        fireNum = data.GetValueOrDefault("fireNum", 1).AsInt32();
        fireInterval = data.GetValueOrDefault("fireInterval", 3d).AsDouble();
    }
}
