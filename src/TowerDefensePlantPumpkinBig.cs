/*
 * Outside the editor, when the pumpkin is neither in game nor in a map preview, its back sprite's
 * ZIndex is set to 0.
 */
using Godot;
using Godot.Collections;
[Tool]
public partial class TowerDefensePlantPumpkinBig: TowerDefensePlant
{
	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint())
		{
			return;
		}

		if (!this.inGame && !this.editorMapPreviewMode)
		{
			((PumpkinBigSprite)this.sprite).back.ZIndex = 0;
		}
	}
}
