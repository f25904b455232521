using Godot;

/// <summary>
/// The hitpoint read-out above a character (at its showHealthOffset): shown once it is hurt and
/// while it stands inside the planting area.
/// </summary>
public sealed class ShowHealthComponent
{
    private readonly TowerDefenseCharacter _owner;
    private Label _label;
    private bool _inPlantingArea = true;
    public bool IsReleased { get; private set; }

    public ShowHealthComponent(TowerDefenseCharacter owner)
    {
        _owner = owner;
    }

    public void RefreshPlantingAreaVisibility()
    {
        _inPlantingArea = _owner.IsInsidePlantingArea;
        MarkDirty();
    }

    /// <summary>Brings the read-out up to date with the model.</summary>
    public void MarkDirty()
    {
        var instance = _owner.instance;
        if (IsReleased || !GodotObject.IsInstanceValid(_owner) || instance == null)
            return;
        bool show = _inPlantingArea && !instance.die && instance.hitpoints < instance.hitpointsSave;
        if (!show && _label == null)
            return;
        if (_label == null)
        {
            _label = new Label { Position = _owner.showHealthOffset, ZIndex = 10 };
            _owner.AddChild(_label);
        }
        _label.Visible = show;
        _label.Text = Mathf.CeilToInt(instance.hitpoints).ToString();
    }

    public void Release()
    {
        IsReleased = true;
        if (GodotObject.IsInstanceValid(_label))
            _label.QueueFree();
        _label = null;
    }
}
