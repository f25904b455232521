using Godot;

/// <summary>
/// Base of the behaviour definitions a resource carries; BehaviorTypeId names the system that runs it.
/// </summary>
[GlobalClass]
public partial class BehaviorDefinitionBase : Resource
{
    public StringName BehaviorTypeId { get; protected set; }
}
