/*
 * A plant that fires volleys of several projectiles through a fire component. _Ready fetches the
 * component, pushes the stored interval into it and subscribes FireVolley. The tree-enter and
 * tree-exit hooks rebind and unbind that handler. Each volley draws from a seeded random
 * generator. The save methods persist the volley size and the interval.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantCornRotater : TowerDefensePlant
{
    /// <summary>
    /// 射击间隔
    /// </summary>
    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Before _Ready, assignments only update the backing field; _Ready later reassigns it
            // so the component receives the value.
            if (!IsNodeReady() || _fireComponent == null)
            {
                return;
            }

            if (_fireComponent is { IsReleased: false })
            {
                _fireComponent.fireInterval = (float)value;
            }
        }
    }

    /// <summary>
    /// 射击间隔
    /// </summary>
    private double _fireInterval = 3.0;
    
    public int fireNum = 4;

    private FireComponent _fireComponent;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }

        //获取组件
        _fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        //同步射击间隔
        fireInterval = _fireInterval;
        //绑定方法
        _fireComponent.OnFireVolley += FireVolley;
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // On the first tree entry the node is not yet ready, so only _Ready subscribes; this
        // branch resubscribes after a later re-entry without adding a second handler.
        if (!IsNodeReady() || Engine.IsEditorHint())
        {
            return;
        }
        //绑定方法
        if (_fireComponent is { IsReleased: false })
        {
            _fireComponent.OnFireVolley += FireVolley;
        }
    }


    public override void _ExitTree()
    {
        base._ExitTree();
        //解绑方法
        if (_fireComponent is { IsReleased: false })
        {
            _fireComponent.OnFireVolley -= FireVolley;
        }
    }

    public void FireVolley(ulong randomSeed)
    {
        // Seeding from the volley's seed makes the projectile data, speeds and offsets repeatable
        // for the same seed.
        using var rand = new RandomNumberGenerator{
            Seed = randomSeed,
        };
        //创建子弹数据
        var projectileData = _fireComponent.fireCheckList[0].projectile.GetProjectile(rand);
        //发射玉米
        for (var i = 0; i < fireNum; i++)
        {
            AudioManager.Instance.AudioPlay(
                "ProjectileThrow");
            BulletFieldSpawnOverrides overrides = new BulletFieldSpawnOverrides()
            {
                gridYOverride = gridPos.Y,
                flipXOverride = Scale.X < 0,
            };
            // Each shot gets an x speed between 300 and 400 and a vertical offset between -50 and
            // 50.
            _fireComponent.CreateProjectileByData(0,new Vector2(rand.RandfRange(300, 400), 0), projectileData,-1,camp, new Vector2(0, rand.RandfRange(-50, 50)), overrides);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        var dictionary = new Godot.Collections.Dictionary()
        {
            [nameof(fireNum)] = fireNum,
            [nameof(fireInterval)] = fireInterval,
        };
        return dictionary;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to 4 shots and a 3-second interval; the interval goes through the
        // property, so a ready component is updated too.
        fireNum = data.ContainsKey(nameof(fireNum)) ? data[nameof(fireNum)].AsInt32() : 4;
        fireInterval = data.ContainsKey(nameof(fireInterval)) ? data[nameof(fireInterval)].AsDouble() : 3;
    }
}
