using System.Threading.Tasks;
using Godot;

namespace TowerDefense.Manager;

/// <summary>
/// A part of a battle that the battle control creates from the level's feature data and drives
/// through its lifetime.
/// </summary>
public partial class TowerDefenseBattleComponentBase : Resource
{
    public TowerDefenseControlNew control;
    public Godot.Collections.Dictionary data = new();
    private bool _destroyed;

    /// <summary>
    /// False once destroyed or when its battle control is gone.
    /// </summary>
    public bool IsLifetimeActive => !_destroyed && GodotObject.IsInstanceValid(control);

    public T GetFeature<T>(string name) where T : class => GodotObject.IsInstanceValid(control) ? control.GetFeature(name) as T : null;

    public virtual void Init(Godot.Collections.Dictionary config)
    {
        data = config ?? new Godot.Collections.Dictionary();
    }

    public virtual Task GameInit() => Task.CompletedTask;

    public virtual Task GameInitFromProgress() => Task.CompletedTask;

    public virtual void Process(double delta) { }

    public virtual Godot.Collections.Dictionary SyncSerialize() => new();

    public virtual void SyncDeserialize(Godot.Collections.Dictionary state) { }

    public virtual void Destroy()
    {
        _destroyed = true;
    }
}
