/*
 * A plant that fires projectiles through its fire component and, when destroyed, flashes the
 * screen, plays a sound and creates an area explosion with snow particles. Interval, shot count
 * and projectile name live in backing fields and are forwarded to the fire component once _Ready
 * has resolved it. _Ready reassigns them so that earlier edits take effect, and saves round-trip
 * all three settings.
 */
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefensePlantIcenut : TowerDefensePlant
{
    /// <summary>
    /// 寒冰果射击间隔
    /// </summary>
    [Export] public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Until _Ready runs outside the editor, only the stored value changes.
            if (!IsNodeReady() || fireComponent is null) return;
            if (fireComponent is { IsReleased: false })
            {
                fireComponent.fireInterval = (float)value;
            }
        }
    }

    /// <summary>
    /// 寒冰果射击次数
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

    /// <summary>
    /// 寒冰果发射的弹丸名字（有组名）
    /// </summary>
    [Export] public string projectileName
    {
        get => _projectileName;
        set
        {
            _projectileName = value;
            if (!IsNodeReady() || fireComponent is null) return;
            if (fireComponent is { IsReleased: false })
            {
                // Only the first fire check's projectile is renamed, and it must be a
                // FireComponentProjectileSingle or the cast throws.
                if (fireComponent.fireCheckList.Count > 0)
                {
                    ((FireComponentProjectileSingle)fireComponent.fireCheckList[0].projectile).projectileName = value;
                }
            }
        }
    }

    private FireComponent fireComponent;
    private static PackedScene _SNOW_FLAKES;
    /// <summary>
    /// Loaded on first use and cached in a static shared by every Icenut.
    /// </summary>
    private static PackedScene SNOW_FLAKES => _SNOW_FLAKES ??= GD.Load<PackedScene>("uid://b1ba7ajcvcgj8");

    private double _fireInterval = 1.5;
    private int _fireNum = 2;
    private string _projectileName = "SnowPea";
    /// <summary>
    /// Events handed to the explosion created in DestroySet.
    /// </summary>
    [Export] public Array<TowerDefenseCharacterEventBase> eventList = new();

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        projectileName = _projectileName;
    }

    /// <summary>
    /// Async void: the flash and sound happen at once, while the explosion and particles come after
    /// the next physics frame, and nothing awaits completion.
    /// </summary>
    public override async void DestroySet()
    {
        ViewManager.Instance.FullScreenColorBlink(new Color(0.1176469933986664f, 0.5647059082984924f, 1.0f, 0.5f),
            0.1);
        AudioManager.Instance.AudioPlay("Frozen");
        await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        var globalPosition = GetLogicalGlobalPosition();
        // The explosion is 1.5 by 1.5 around the plant's logical position and carries eventList
        // with an empty second collection.
        TowerDefenseExplode.CreateExplode(globalPosition, new Vector2(1.5f, 1.5f), eventList, [], camp);

        var effectParticlesOnce = TowerDefenseManager.CreateEffectParticlesOnce(SNOW_FLAKES, gridPos);
        effectParticlesOnce.GlobalPosition = globalPosition;
        TowerDefenseManager.GetCharacterNode().AddChild(effectParticlesOnce);
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary()
        {
            ["fireNum"] = fireNum,
            ["projectileName"] = projectileName,
            ["fireInterval"] = fireInterval
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        fireNum = data.GetValueOrDefault("fireNum", 2).AsInt32();
        projectileName = data.GetValueOrDefault("projectileName", "SnowPea").AsString();
        // Missing keys fall back to the field initializers: 2 shots, SnowPea, every 1.5 seconds.
        fireInterval = data.GetValueOrDefault("fireInterval", 1.5).AsDouble();
    }
}
