/*
 * Returns AabbShapeUtil's world rectangle for a Node2D area and adds no logic of its own.
 */
using Godot;

public static class ProjectileZoneHelper
{
    public static Rect2 ComputeAreaWorldRect(Node2D area)
    {
        return AabbShapeUtil.ComputeAreaWorldRect(area);
    }
}
