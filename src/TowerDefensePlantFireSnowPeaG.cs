/*
 * Stores a plant's fire interval and shot count as editor-tunable values, forwards them to its
 * runtime fire component, and mirrors the plant horizontally on each mouse press. Until the node
 * is ready, the setters only store the value. _Ready then fetches the components and reassigns
 * each field to itself so the setters push the values through.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantFireSnowPeaG : TowerDefensePlant
{

    FireComponent fireComponent;
    MousePressComponent _mousePressComponent;
    
    private double _fireInterval = 1.5;

    [Export]
    public double fireInterval
    {
        get=>_fireInterval;
        set
        {
            _fireInterval = value;
            // Before ready or in the editor, only the backing field changes, and _Ready applies it
            // later.
            if (!IsNodeReady() || fireComponent == null)
                return;
            if (fireComponent is {IsReleased: false})
                fireComponent.fireInterval = (float)value;
        }
    }

    private int _fireNum = 4;

    [Export]
    public int fireNum
    {
        get=>_fireNum;
        set
        {
            _fireNum = value;
            if (!IsNodeReady() || fireComponent == null)
                return;
            if (fireComponent is {IsReleased: false})
                fireComponent.fireNum = value;
        }
    }
    
    
    
   
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;
        fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        // Self-assignment runs the setter now that the component exists, copying inspector or
        // loaded values into it.
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        _mousePressComponent = componentManager.GetRuntime<MousePressComponent>();
        _mousePressComponent.OnPressed += Flip;
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // The first entry into the tree happens before ready, so _Ready does the initial
        // subscription. This branch only resubscribes after the node has left and re-entered the
        // tree, matching the unsubscribe in _ExitTree.
        if (!IsNodeReady() || Engine.IsEditorHint())
            return;
        if (_mousePressComponent != null) _mousePressComponent.OnPressed += Flip;
    }
    public override void _ExitTree()
    {
        base._ExitTree();
        if (_mousePressComponent != null) _mousePressComponent.OnPressed -= Flip;
    }

    public void Flip(Vector2 pos)
    {
        // Negating X mirrors the node, so a second press restores it. The press position is not
        // used.
        Scale = new Vector2(-Scale.X, Scale.Y);
    }




    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        
        return new Godot.Collections.Dictionary
        {
            ["fireNum"] = fireNum,
             ["fireInterval"] = fireInterval
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to 4 shots and a 1.5-second interval.
        fireNum = data.GetValueOrDefault("fireNum", 4).AsInt32();
        fireInterval = data.GetValueOrDefault("fireInterval", 1.5).AsDouble();
    }



}
