/*
 * Forwards three exported firing settings (interval, shots per volley, projectile name) to a
 * runtime fire component and saves and restores them as a dictionary. Each setter stores its
 * backing field first, then pushes the value to the component only when the node is ready and the
 * component exists and is not released. _Ready fetches the component outside the editor and
 * reassigns each property, so values set earlier reach it.
 */
using Godot;
using Godot.Collections;
[Tool]
[GlobalClass]
public partial class TowerDefenseIceSeaShroom : TowerDefensePlant
{
    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Before _Ready, or in the editor, the value is only stored.
            if (!IsNodeReady() || fireComponent == null)
            {
                return;
            }
            if (fireComponent is { IsReleased: false })
            {
                fireComponent.fireInterval = (float)value;
            }
        }
    }
    private double _fireInterval = 1.5f;

    [Export]
    public int fireNum {
        get => _fireNum;
        set {
            _fireNum = value;
            if (!IsNodeReady() || fireComponent == null)
            {
                return;
            }
            if (fireComponent is { IsReleased: false })
            {
                fireComponent.fireNum = value;
            }
        }
    }
    private int _fireNum = 2;
    
    [Export]
    public string projectileName
    {
        get => _projectileName;
        set
        {
            _projectileName = value;
            if (!IsNodeReady() || fireComponent == null)
            {
                return;
            }
            // Only the first fire check's projectile is renamed, and the cast throws if that
            // projectile is another type.
            if (fireComponent is { IsReleased: false } && fireComponent.fireCheckList.Count > 0)
            {
                ((FireComponentProjectileSingle)fireComponent.fireCheckList[0].projectile).projectileName = value;
            }
        }
    }
    private string _projectileName = "IcePuff";
    
    public FireComponent fireComponent;
    
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }
        fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        // Assigning through the setters pushes the stored values now that the component is set.
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        projectileName = _projectileName;
    }

    public override Dictionary ExportVariantSave()
    {
        return new Dictionary()
        {
            ["fireNum"] = fireNum,
            ["projectileName"] = projectileName,
            ["fireInterval"] = fireInterval,
        };
    }

    public override void ImportVariantSave(Dictionary data)
    {
        // The defaults match the field initializers, so missing keys give a fresh plant's values.
        fireNum = data.GetValueOrDefault("fireNum", 2).AsInt32();
        projectileName = data.GetValueOrDefault("projectileName", "IcePuff").AsString();
        fireInterval = data.GetValueOrDefault("fireInterval", 1.5).AsDouble();
    }
}
