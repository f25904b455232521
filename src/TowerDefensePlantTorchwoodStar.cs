/*
 * Plant whose point light is shown only on night maps while the MapEffect setting is on,
 * re-checked every batch update.
 */
using Godot;

[Tool]
[GlobalClass, ScriptPath("res://Asset/Anime/Character/Plant/Other/TorchwoodStar/Scene/TowerDefensePlantTorchwoodStar.cs")]
public partial class TowerDefensePlantTorchwoodStar : TowerDefensePlant
{
    private PointLight2D _light;
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }
        _light = GetNode<PointLight2D>("%Light");
    }
    public override void BatchUpdate(double delta)
    {
        // Returning before the base call also skips the base update in the editor, where _light is
        // never fetched.
        if (Engine.IsEditorHint())
        {
            return;
        }
        base.BatchUpdate(delta);
        _light.Visible = TowerDefenseManager.GetMapIsNight() && GameSaveManager.Instance.GetConfigValue("MapEffect").AsBool();
    }
}
