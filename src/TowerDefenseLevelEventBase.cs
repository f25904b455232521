/*
 * Base resource for level events. Every virtual member does nothing or returns an empty string or
 * dictionary, so subclasses override only the hooks they need.
 */
using Godot;

/// <summary>
/// 关卡事件基类（所有关卡事件资源继承此类，资源路径：Registry/Battle/Feature/Event/Resource/）
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelEventBase : Resource
{
    public virtual string _GetName() => "";

    public virtual void Execute()
    {

    }

    public virtual void Init(Godot.Collections.Dictionary valueDictionary)
    {

    }

    public virtual Godot.Collections.Dictionary Export()
    {
        return new();
    }

    public virtual Godot.Collections.Dictionary GetProperty()
    {
        return new();
    }
}
