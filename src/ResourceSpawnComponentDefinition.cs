using Godot;

/// <summary>
/// Defaults for resources (sun, coins) that characters spawn.
/// </summary>
public static class ResourceSpawnComponentDefinition
{
    // Horizontal launch speed range of a drop spawned without a velocity.
    public static readonly Vector2 DefaultRandomVelocityXRange = new(-60f, 60f);
}
