using Godot;

/// <summary>
/// Per-frame facts shared by the battle's process callbacks: the physics frame and the map
/// environment, which is resolved once and kept until the map changes.
/// </summary>
public static class TowerDefenseProcessModeDispatch
{
    private static TowerDefenseMap _map;
    private static bool _mapResolved;

    public static ulong CurrentPhysicsFrame => Engine.GetPhysicsFrames();

    /// <summary>
    /// The active map node, or null when the battle has none.
    /// </summary>
    public static TowerDefenseMap Map
    {
        get
        {
            if (!_mapResolved || (_map != null && !GodotObject.IsInstanceValid(_map)))
            {
                _map = TowerDefenseManager.GetActiveMapNode();
                _mapResolved = true;
            }
            return _map;
        }
    }

    public static void InvalidateMapEnvironment()
    {
        _map = null;
        _mapResolved = false;
    }
}
