using Godot;
using Godot.Collections;

/// <summary>
/// 猫尾TP：第9章植物 / Plant for Chapter 9.
/// 重写 <see cref="ExportVariantSave"/> / <see cref="ImportVariantSave"/> 把开火参数与皮肤名纳入关卡存档 /
/// Overrides ExportVariantSave/ImportVariantSave to save fire settings and skin name into level save.
/// </summary>
[Tool]
public partial class TowerDefensePlantCatTailTP : TowerDefensePlant
{
    private const string Skin1Name = "Hacker";
    private const string DefaultSkinName = "Default";
    /// <summary>
    /// Index order is the number after "Custom" in a skin key.
    /// </summary>
    private static readonly string[] CustomSkinNames = new string[] { Skin1Name };

    private FireComponent _fireComponent;
    private double _fireInterval = 5d;
    private int _fireNum = 1;
    private string _skinName = DefaultSkinName;

    /// <summary>
    /// 开火间隔（秒）。对应 FireComponent.fireInterval / Fire interval in seconds; maps to FireComponent.fireInterval.
    /// </summary>
    [Export]
    public double fireInterval
    {
        get
        {
            return _fireInterval;
        }
        set
        {
            _fireInterval = value;
            // In the editor _Ready returns before fetching the component, so only the backing
            // field changes there. The same holds before the node is ready.
            if (IsNodeReady() && _fireComponent != null)
            {
                var isReleased = _fireComponent?.IsReleased ?? true;
                if (!isReleased)
                {
                    // Narrowed from double to float on the component.
                    _fireComponent.fireInterval = (float)value;
                }
            }
        }
    }

    /// <summary>
    /// 每次开火发射数量。对应 FireComponent.fireNum / Number of projectiles per fire; maps to FireComponent.fireNum.
    /// </summary>
    [Export]
    public int fireNum
    {
        get
        {
            return _fireNum;
        }
        set
        {
            _fireNum = value;
            if (IsNodeReady() && _fireComponent != null)
            {
                var isReleased = _fireComponent?.IsReleased ?? true;
                if (!isReleased)
                {
                    _fireComponent.fireNum = value;
                }
            }
        }
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }
        _fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        // 应用已存储的开火参数 / Apply stored fire settings on _Ready
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        // 应用当前皮肤运行时名 / Apply current skin name on _Ready
        skinName = ResolveSkinName(currentCustom);
    }
    /// <summary>
    /// 自定义切换回调：切换时更新皮肤 / Custom skin switch callback: re-apply skin on switch.
    /// </summary>
    /// <param name="customKey">自定义皮肤键名 / Custom skin key name.</param>
    public override void OnCustomSwitched(string customKey)
    {
        base.OnCustomSwitched(customKey);
        skinName = ResolveSkinName(customKey);
    }
    /// <summary>
    /// 解析皮肤 key 到运行时 skinName；未知 key 退化为默认 / Resolves skin key to runtime skin name; unknown key falls back to default.
    /// </summary>
    /// <param name="customKey">自定义皮肤键名 / Custom skin key name.</param>
    /// <returns>运行时 skinName / Runtime skin name.</returns>
    private static string ResolveSkinName(string customKey)
    {
        // Accepts only "Custom" followed by an integer indexing CustomSkinNames: "Custom0" gives
        // "Hacker", while "Custom1", "CustomA", null or "" give "Default".
        if (!string.IsNullOrEmpty(customKey) && customKey.StartsWith("Custom", System.StringComparison.Ordinal)
            && int.TryParse(customKey["Custom".Length..], out var idx)
            && idx >= 0 && idx < CustomSkinNames.Length)
        {
            return CustomSkinNames[idx];
        }
        return DefaultSkinName;
    }
    /// <summary>
    /// 从 customKeys 数组里解析皮肤名 / Resolve skin name from customKeys array.
    /// </summary>
    /// <param name="customKeys">自定义键列表 / Custom keys list.</param>
    /// <returns>皮肤名 / Skin name.</returns>
    private static string ResolveSkinName(Godot.Collections.Array<string> customKeys)
    {
        // The first key that resolves to a non-default skin wins; an empty list gives "Default".
        foreach (var key in customKeys)
        {
            var name = ResolveSkinName(key);
            if (name != DefaultSkinName) return name;
        }
        return DefaultSkinName;
    }
    // 应用皮肤运行时名到子弹 Data 资源 / Apply skin name to projectile Data resource at runtime
    private void ApplySkinName()
    {
        // This only writes to the first fire-check entry, and only when that entry is a single
        // projectile with data. Before ready, after release or with an empty list, only _skinName
        // keeps the value.
        if (!IsNodeReady()) return;
        var isReleased = _fireComponent?.IsReleased ?? true;
        if (_fireComponent == null || isReleased) return;
        if (_fireComponent.fireCheckList.Count == 0) return;
        var projectile = _fireComponent.fireCheckList[0].projectile;
        if (projectile is FireComponentProjectileSingle single && single.projectileData != null)
        {
            single.projectileData.skinName = _skinName;
        }
    }
    /// <summary>
    /// 自定义皮肤名称 / Custom skin name.
    /// </summary>
    public string skinName
    {
        get { return _skinName; }
        set
        {
            _skinName = value;
            ApplySkinName();
        }
    }
    /// <summary>
    /// 导出实例化数据保存 / Exports instance data for save.
    /// </summary>
    /// <returns>存档字典 / Save dictionary.</returns>
    public override Dictionary ExportVariantSave()
    {
        // These key names must match the ones read in ImportVariantSave.
        var dict = base.ExportVariantSave();
        dict["fireNum"] = fireNum;
        dict["fireInterval"] = fireInterval;
        dict["skinName"] = skinName;
        return dict;
    }
    public override void ImportVariantSave(Dictionary data)
    {
        base.ImportVariantSave(data);
        // A missing key keeps the current value. The setters run, so values reach the component
        // only once it is ready and not released.
        if (data.ContainsKey("fireNum")) fireNum = data["fireNum"].AsInt32();
        if (data.ContainsKey("fireInterval")) fireInterval = data["fireInterval"].AsDouble();
        if (data.ContainsKey("skinName")) skinName = data["skinName"].AsString();
    }
}
