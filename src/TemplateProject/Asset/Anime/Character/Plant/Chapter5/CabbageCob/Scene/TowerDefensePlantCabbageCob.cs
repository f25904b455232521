/*
 * Configures a lobbing plant whose three exported properties (fire interval, shots per detection
 * and projectile name) forward to the FireComponent registered as "character.fire". _Ready fetches
 * that component outside the editor and reassigns each stored value so earlier settings take
 * effect. The save dictionary round-trips all three values.
 */
namespace TemplateProject.Asset.Anime.Character.Plant.Chapter5.CabbageCob.Scene;

using System.Collections.Generic;
using Godot;

[Tool]
[GlobalClass] public partial class TowerDefensePlantCabbageCob : TowerDefensePlant
{
    public FireComponent fireComponent;

    private double _fireInterval = 3;

    /// <summary>
    /// 发射间隔
    /// </summary>
    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // 确保节点已经准备好了
            if (!IsNodeReady() || fireComponent == null) return;
            // The component holds the interval as a float, so the double is narrowed here.
            if (fireComponent is { IsReleased: false }) fireComponent.fireInterval = (float)value;
        }
    }

    private int _fireNum = 1;

    /// <summary>
    /// 检测到僵尸时，发射数量
    /// </summary>
    [Export]
    public int fireNum
    {
        get => _fireNum;
        set
        {
            _fireNum = value;
            // 确保节点已经准备好了
            if (!IsNodeReady() || fireComponent == null) return;
            if (fireComponent is { IsReleased: false }) fireComponent.fireNum = value;
        }
    }

    private string _projectileName = "CabbageCob";

    /// <summary>
    /// 弹射物名称
    /// 仅用于 fireComponentObjectSingle 类型
    /// </summary>
    [Export]
    public string projectileName
    {
        get => _projectileName;
        set
        {
            _projectileName = value;
            // 确保节点已经准备好了
            if (!IsNodeReady() || fireComponent == null) return;
            // This expects the first fire check's projectile to be a weighted projectile whose
            // first weighted entry is a single-projectile resource; any other setup throws
            // InvalidCastException, and the weight list must have an entry.
            if (fireComponent is { IsReleased: false, fireCheckList.Count: > 0 })
                ((FireComponentProjectileSingle)((FireComponentProjectileWeight)fireComponent.fireCheckList[0].projectile)
                    .projectileWeight[0].projectileResource).projectileName = value;
        }
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        // Setters that ran before the component existed returned early, so reassigning the stored
        // fields applies editor or save values now.
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        projectileName = _projectileName;
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new() { { nameof(fireNum), fireNum }, { nameof(projectileName), projectileName }, { nameof(fireInterval), fireInterval } };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // The defaults 1, "CabbageCob" and 3 match the field initializers; each setter forwards to
        // the component when ready.
        fireNum = data.GetValueOrDefault(nameof(fireNum), 1).AsInt32();
        projectileName = data.GetValueOrDefault(nameof(projectileName), "CabbageCob").AsString();
        fireInterval = data.GetValueOrDefault(nameof(fireInterval), 3).AsDouble();
    }
}
