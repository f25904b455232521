using Godot;
using Godot.Collections;

/// <summary>
/// 基因玉米投手：第 9 章植物，带精灵滤镜 / Cornpult Gene Plant for Chapter 9, sprite filters.
/// 重写 ExportVariantSave / ImportVariantSave 把开火参数纳入关卡存档 / Overrides to save fire settings into level save.
/// </summary>
[Tool]
public partial class TowerDefensePlantCornpultGene : TowerDefensePlant
{
    private FireComponent _fireComponent;
    private double _fireInterval = 3d;
    private int _fireNum = 1;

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
            if (IsNodeReady() && _fireComponent != null)
            {
                var isReleased = _fireComponent?.IsReleased ?? true;
                if (!isReleased)
                {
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
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        // This must follow the fetch above. In the editor the early return means no handlers are
        // attached.
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        var isReleased = _fireComponent?.IsReleased ?? true;
        if (_fireComponent != null && !isReleased)
        {
            _fireComponent.OnConfirmProjectile += ConfirmProjectile;
            _fireComponent.OnFireOver += FireOver;
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        var isReleased = _fireComponent?.IsReleased ?? true;
        // This mirrors the bind condition, so only handlers that were attached are removed.
        if (_fireComponent != null && !isReleased)
        {
            _fireComponent.OnConfirmProjectile -= ConfirmProjectile;
            _fireComponent.OnFireOver -= FireOver;
        }
    }
    /// <summary>
    /// 实体被确认生成，给予需要的能力 / Entity confirmed to generate, needed abilities for it
    /// </summary>
    /// <param name="projectileId">实体ID / Entity ID.</param>
    /// <param name="projectileData">实体数据 / Projectile data.</param>
    public void ConfirmProjectile(int projectileId, TowerDefenseProjectileCreateData projectileData)
    {
        switch (projectileData.projectileName.ToString())
        {
            case "ButterGene":
                // Butter and kernal filters are kept mutually exclusive. Any other projectile name
                // leaves the current filters unchanged.
                this.sprite.SetFliters(new Array { "Cornpult_butter" }, true);
                this.sprite.SetFliters(new Array { "Cornpult_kernal" }, false);
                break;
            case "KernalGene":
                this.sprite.SetFliters(new Array { "Cornpult_butter" }, false);
                this.sprite.SetFliters(new Array { "Cornpult_kernal" }, true);
                break;
        }
    }
    /// <summary>
    /// 开火结束 / Fire action over
    /// </summary>
    public void FireOver()
    {
        // Every volley ends on the kernal look, matching the KernalGene case.
        this.sprite.SetFliters(new Array { "Cornpult_butter" }, false);
        this.sprite.SetFliters(new Array { "Cornpult_kernal" }, true);
    }
    /// <summary>
    /// 导出实例化数据保存 / Exports instance data for save.
    /// </summary>
    /// <returns>存档字典 / Save dictionary.</returns>
    public override Dictionary ExportVariantSave()
    {
        var dict = base.ExportVariantSave();
        // These key names must match the ones read in ImportVariantSave.
        dict["fireNum"] = fireNum;
        dict["fireInterval"] = fireInterval;
        return dict;
    }
    public override void ImportVariantSave(Dictionary data)
    {
        base.ImportVariantSave(data);
        // A missing key keeps the current value. The setters reach the component only when it is
        // ready and not released.
        if (data.ContainsKey("fireNum")) fireNum = data["fireNum"].AsInt32();
        if (data.ContainsKey("fireInterval")) fireInterval = data["fireInterval"].AsDouble();
    }
}
