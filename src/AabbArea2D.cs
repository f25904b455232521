using Godot;

/// <summary>
/// A check area made of axis-aligned boxes: its CollisionShape2D children, read through
/// AabbShapeUtil without the physics server.
/// </summary>
[GlobalClass]
public partial class AabbArea2D : Node2D
{
}
