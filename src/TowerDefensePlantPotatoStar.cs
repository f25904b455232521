/*
 * Stores a fire interval and shot count and pushes them into the runtime fire component found in
 * _Ready; in the editor the values are only stored. Both values round-trip through a save
 * dictionary.
 */
using Godot;

/// <summary>
///     植物 - P星人
/// </summary>
[Tool]
public partial class TowerDefensePlantPotatoStar : TowerDefensePlant
{
    private FireComponent _fireComponent;

    private double _fireInterval = 1.5;

    private int _fireNum = 1;

    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Before the node is ready or the component is found, the value is only stored, and
            // _Ready pushes it later.
            if (!IsNodeReady() || _fireComponent == null) return;

            _fireComponent.fireInterval = (float)_fireInterval;
        }
    }

    [Export]
    public int fireNum
    {
        get => _fireNum;
        set
        {
            _fireNum = value;
            if (!IsNodeReady() || _fireComponent == null) return;

            _fireComponent.fireNum = _fireNum;
        }
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;

        _fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        // Re-assigning through the setters pushes any values set before the node was ready into
        // the component.
        fireInterval = _fireInterval;
        fireNum = _fireNum;
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            { "fireNum", fireNum },
            { "fireInterval", fireInterval }
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to 1 and 1.5, the same as the field defaults.
        fireNum = (int)data.GetValueOrDefault("fireNum", 1);
        fireInterval = (double)data.GetValueOrDefault("fireInterval", 1.5);
    }
}
