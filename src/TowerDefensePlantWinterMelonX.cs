/*
 * Plant whose exported fire interval, shots per volley and projectile name are mirrored into its
 * fire component and round-trip through a variant save dictionary. Each setter always stores the
 * value in its backing field. It also pushes the value to the component, but only once the node is
 * ready and the component has been found and is unreleased. _Ready looks up the component, then
 * reassigns each property to itself so values set earlier reach the component.
 */
using System.Collections.Generic;
using Godot;

[Tool]
public partial class TowerDefensePlantWinterMelonX : TowerDefensePlant
{
    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            if (!IsNodeReady() || _fireComponent == null) { return; }
            if (_fireComponent is { IsReleased: false })
            {
                _fireComponent.fireInterval = (float)value;
            }
        }
    }

    [Export]
    public int fireNum
    {
        get => _fireNum;
        set
        {
            _fireNum = value;
            if (!IsNodeReady() || _fireComponent == null) { return; }
            if (_fireComponent is { IsReleased: false })
            {
                _fireComponent.fireNum = value;
            }
        }
    }

    [Export]
    public string projectileName
    {
        get => _projectileName;
        set
        {
            _projectileName = value;
            if (!IsNodeReady() || _fireComponent == null) { return; }
            // The name goes to the first fire check's projectile, cast to
            // FireComponentProjectileSingle; with no checks, the name is only stored.
            if (_fireComponent is { IsReleased: false } &&
                _fireComponent.fireCheckList.Count > 0)
            {
                ((FireComponentProjectileSingle)_fireComponent.fireCheckList[0].projectile).projectileName = value;
            }
        }
    }
    double _fireInterval = 3;
    int _fireNum = 1;
    string _projectileName = "WinterMelonX";
    
    FireComponent _fireComponent;
    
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
        projectileName = _projectileName;
    }
    
    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary()
        {
            {"fireNum",fireNum },
            {"projectileName",projectileName },
            {"fireInterval",fireInterval },
        };
    }
    
    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to the same defaults as the backing fields: fireNum 1,
        // projectileName WinterMelonX, fireInterval 3.
        fireNum = data.ContainsKey("fireNum")
            ? data["fireNum"].AsInt32()
            : 1;
        projectileName = data.ContainsKey("projectileName")
            ? data["projectileName"].AsString()
            : "WinterMelonX";
        fireInterval = data.ContainsKey("fireInterval")
            ? data["fireInterval"].AsDouble()
            : 3.00;
    }
}
