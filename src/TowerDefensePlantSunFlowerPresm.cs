/*
 * Sunflower variant that refracts sky sun. It subscribes to the sun feature's OnSkySunDropped
 * event and, for each drop, creates sky-drop sun of the same type with half the amount at its own
 * position. Binding is attempted in _Ready, retried on each BatchUpdate while the feature
 * reference is invalid, and removed in _ExitTree. ImmediateProduct does the same from the
 * feature's current spawnNum, but through the produce component.
 */
using System;
using Godot;

[Tool]
public partial class TowerDefensePlantSunFlowerPresm : TowerDefensePlant
{
    private TowerDefenseBattleFeatureSun _sunFeature;
    private ProduceComponent _produceComponent;

    /// <summary>
    /// 计算折射量：阳光数减半，最小为 1。
    /// </summary>
    public static long GetRefractedAmount(long amount)
    {
        // Integer division, floored at 1 for positive input. For example, 7 gives 3, 1 gives
        // max(1, 0) = 1, and zero or negative gives 0.
        return amount > 0 ? Math.Max(1, amount / 2) : 0;
    }

    public override void _Ready()
    {
        base._Ready();

        // 监听天空阳光的掉落事件。
        if (Engine.IsEditorHint() || editorPreviewMode)
        {
            return;
        }

        _produceComponent = componentManager.GetRuntime<ProduceComponent>();
        BindSkySun();
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);

        if (!inGame || editorPreviewMode || IsDie() || isDestroy)
        {
            return;
        }

        // 阳光玩法尚未绑定时补绑。
        if (!IsInstanceValid(_sunFeature))
        {
            // Rebinding only while the reference is invalid means a valid feature is subscribed
            // once rather than on every tick.
            BindSkySun();
        }
    }

    private void BindSkySun()
    {
        // The reference is stored even when invalid, so the next BatchUpdate or ImmediateProduct
        // call retries.
        _sunFeature = TowerDefenseManager.Instance.GetSunFeature();
        if (IsInstanceValid(_sunFeature))
        {
            _sunFeature.OnSkySunDropped += RefractSkySun;
        }
    }

    public override void _ExitTree()
    {
        if (IsInstanceValid(_sunFeature))
        {
            _sunFeature.OnSkySunDropped -= RefractSkySun;
        }

        // Cleared so any later call binds to the current feature instead of reusing the old
        // reference.
        _sunFeature = null;
        base._ExitTree();
    }

    /// <summary>
    /// 按当前天空阳光量立即生成折射阳光。
    /// </summary>
    public void ImmediateProduct()
    {
        if (!IsInstanceValid(_sunFeature))
        {
            BindSkySun();
        }

        // A null or released produce component stops production. CanRefractSkySun also ensures
        // _sunFeature is valid before spawnNum and type are read below.
        if (!inGame || !CanRunAbility() || isDestroy || IsDie() || IsEffectImmune || !CanRefractSkySun()
            || (_produceComponent?.IsReleased ?? true))
        {
            return;
        }

        long amount = GetRefractedAmount(_sunFeature.spawnNum);
        if (amount <= 0)
        {
            return;
        }

        // Maps the sun feature's type to a produce type. Unlisted types, including null, give
        // plain "Sun".
        _produceComponent.produceType = _sunFeature.type switch
        {
            "Brain" => "BrainSun",
            "Jala" => "JalaSun",
            "QX" => "QXSun",
            "Magic" or "MagicSun" => "MagicSun",
            "Doom" => "DoomSun",
            "Ice" => "IceSun",
            _ => "Sun"
        };
        // The component is switched on only for the duration of Create, and switched off in
        // finally even if Create throws.
        _produceComponent.SetAlive(true);
        try
        {
            // Clamped to int range because Create takes an int.
            _produceComponent.Create(GetLogicalGlobalPosition(), (int)Math.Min(amount, int.MaxValue));
        }
        finally
        {
            _produceComponent.SetAlive(false);
        }
    }

    private bool CanRefractSkySun()
    {
        TowerDefenseBattleFeatureMap map = TowerDefenseManager.GetMapFeature();
        // Requires a valid, running sun feature whose config is open, plus a valid map config with
        // useSunFall enabled.
        return IsInstanceValid(_sunFeature)
               && _sunFeature.isRunning
               && _sunFeature.config?.open == true
               && IsInstanceValid(map?.config)
               && map.config.useSunFall;
    }

    private void RefractSkySun(long amount, string type)
    {
        if (!inGame || !CanRunAbility() || isDestroy || IsDie() || IsEffectImmune || !CanRefractSkySun())
        {
            return;
        }

        long refracted = GetRefractedAmount(amount);
        if (refracted <= 0)
        {
            return;
        }

        // The refracted sun keeps the dropped type and passes `instance.hypnoses` as the last
        // argument.
        TowerDefenseManager.CreateSunLikeSkyDrop(_sunFeature.LocalAccountId, GetLogicalGlobalPosition(), refracted, type,
                                                 TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY, instance.hypnoses);
    }
}
