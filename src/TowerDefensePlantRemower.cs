/*
 * Turns the plant's explosion into a new mower in its own grid row. _Ready fetches the runtime
 * explode component and subscribes RestoreMower to it, and _ExitTree unsubscribes it.
 */
using Godot;

/// <summary>
/// 割草机：监听爆炸组件，触发时激活原行割草机。
/// </summary>
[Tool]
public partial class TowerDefensePlantRemower : TowerDefensePlant
{
    private ExplodeComponent _explodeComponent;

    public override void _Ready()
    {
        base._Ready();

        // Editor and preview instances never fetch the component, so the null-conditional checks
        // later skip both subscribing and unsubscribing.
        if (Engine.IsEditorHint() || editorPreviewMode)
        {
            return;
        }

        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        // `IsReleased == false` is false when the component is null, so a missing or released
        // component is never subscribed.
        if (_explodeComponent?.IsReleased == false)
        {
            _explodeComponent.OnExplode += RestoreMower;
        }
    }

    public override void _ExitTree()
    {
        if (_explodeComponent?.IsReleased == false)
        {
            _explodeComponent.OnExplode -= RestoreMower;
        }

        base._ExitTree();
    }

    private void RestoreMower()
    {
        // 多人模式下只在主机上执行；仅默认阵营生效。
        if (camp != default || Global.IsMultiplayerMode && !MultiPlayerManager.IsHost)
        {
            return;
        }

        TowerDefenseManager.Instance.CreateMower(gridPos.Y);
    }
}
