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
    private bool _alive = true;

    // A hidden read-out stays hidden whatever the hitpoints.
    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            if (!value && GodotObject.IsInstanceValid(_label))
                _label.Visible = false;
        }
    }
    private bool _visible = true;

    /// <summary>A read-out that is not alive is no longer brought up to date.</summary>
    public void SetAlive(bool alive) => _alive = alive;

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
        if (IsReleased || !_alive || !GodotObject.IsInstanceValid(_owner) || instance == null)
            return;
        bool show = _visible && _inPlantingArea && !instance.die && instance.hitpoints < instance.hitpointsSave;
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
