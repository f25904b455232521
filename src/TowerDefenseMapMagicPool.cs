/*
 * Keeps the foreground tint and door in step with the map. On ready it finds the nearest
 * TowerDefenseMapControl ancestor, and every frame it copies that control's CanvasModulate
 * visibility and colour onto foregroundTint and this node's modulation onto the door.
 */
using Godot;

/// <summary>
/// 奇幻水池夜空关卡。
/// </summary>
public partial class TowerDefenseMapMagicPool : TowerDefenseMapRevealShaderTime
{
  [Export]
  public CanvasModulate foregroundTint;
  [Export]
  public Sprite2D foregroundDoor;

  private TowerDefenseMapControl _mapControl;

  public override void _Ready()
  {
    base._Ready();

    for (var node = GetParent(); node != null; node = node.GetParent())
    {
      if (node is TowerDefenseMapControl control)
      {
        _mapControl = control;
        break;
      }
    }

    UpdateForegroundTint();
  }

  public override void _Process(double delta)
  {
    UpdateForegroundTint();
  }

  private void UpdateForegroundTint()
  {
    if (!IsInstanceValid(foregroundTint) || !IsInstanceValid(foregroundDoor))
      return;

    // 跟随地图控制器的 CanvasModulate 同步可见性与颜色。
    CanvasModulate sourceTint = IsInstanceValid(_mapControl) ? _mapControl.canvasModulate : null;
    // With no control found, the tint is hidden and keeps its last colour.
    foregroundTint.Visible = IsInstanceValid(sourceTint) && sourceTint.Visible;
    if (IsInstanceValid(sourceTint))
      foregroundTint.Color = sourceTint.Color;
    foregroundDoor.Modulate = Modulate * SelfModulate;
  }
}
