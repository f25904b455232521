/*
 * Runs a sun-producing plant: _Ready fetches a ProduceComponent outside the editor, and the two
 * exported properties forward interval and amount to it once the node is ready. Hypnosis switches
 * what it produces, and the save dictionary stores both values under their property names.
 */
namespace TemplateProject.Asset.Anime.Character.Plant.Chapter4.SunPot.Scene;

using System.Collections.Generic;
using Godot;

[Tool]
[GlobalClass] public partial class TowerDefensePlantSunPot : TowerDefensePlant
{
    public ProduceComponent produceComponent;

    private double _produceInterval = 25;

    /// <summary>
    /// 发射间隔
    /// </summary>
    [Export]
    public double produceInterval
    {
        get => _produceInterval;
        set
        {
            // The value is stored first so it persists when the component is missing or released;
            // before _Ready, only this field changes.
            _produceInterval = value;
            // 确保节点已经准备好了
            if (!IsNodeReady() || produceComponent == null) return;
            if (produceComponent is { IsReleased: false }) produceComponent.produceInterval = (float)value;
        }
    }

    private int _sunNum = 25;

    /// <summary>
    /// 发射阳光数量
    /// </summary>
    [Export]
    public int sunNum
    {
        get => _sunNum;
        set
        {
            _sunNum = value;
            // 确保节点已经准备好了
            if (!IsNodeReady() || produceComponent == null) return;
            if (produceComponent is { IsReleased: false }) produceComponent.num = value;
        }
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        produceComponent = componentManager.GetRuntime<ProduceComponent>();
    }

    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();
        // Hypnotized pots produce "BrainSun" instead of "Sun"; this relies on _Ready having
        // already fetched the component.
        produceComponent.produceType = instance.hypnoses ? "BrainSun" : "Sun";
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new() { { nameof(produceInterval), produceInterval }, { nameof(sunNum), sunNum } };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to 25; assigning through the properties also pushes the values
        // into the component when it is available.
        produceInterval = data.GetValueOrDefault(nameof(produceInterval), 25).AsDouble();
        sunNum = data.GetValueOrDefault(nameof(sunNum), 25).AsInt32();
    }
}
