using Godot;

/// <summary>A sun mine: a buried mine whose PotatoComponent tells whether it has risen.</summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlantSunMine : TowerDefensePlant
{
    public PotatoComponent potatoComponent;

    public override void _Ready()
    {
        base._Ready();
        if (!CachedEditorHint && componentManager != null)
            potatoComponent = componentManager.GetRuntime<PotatoComponent>();
    }
}
