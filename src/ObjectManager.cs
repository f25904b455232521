using System.Collections.Generic;
using Godot;

/// <summary>
/// Object pool for the drops and effects spawned in numbers. Also the parent of pooled objects
/// while no battle control is running.
/// </summary>
public partial class ObjectManager : Node2D
{
    public static ObjectManager Instance { get; private set; }

    private const string ConfigPath = "res://Asset/Config/ObjectManagerConfig.tres";
    private static ObjectManagerConfig _config;
    private static readonly Dictionary<ObjectManagerConfig.OBJECT, Stack<Node>> Pools = new();

    public override void _EnterTree()
    {
        Instance = this;
        _config ??= GD.Load<ObjectManagerConfig>(ConfigPath);
    }

    /// <summary>
    /// A pooled object of this kind, or a new one from its scene, added under parent; null when
    /// the kind has no scene.
    /// </summary>
    public static Node PoolPop(ObjectManagerConfig.OBJECT id, Node parent)
    {
        Node node = null;
        if (Pools.TryGetValue(id, out var pool))
            while (pool.Count > 0 && !GodotObject.IsInstanceValid(node))
                node = pool.Pop();
        if (!GodotObject.IsInstanceValid(node))
        {
            if (_config == null || !_config.scenes.TryGetValue(id, out var scene) || scene == null)
            {
                GD.PushError($"[ObjectManager] no scene for {id}");
                return null;
            }
            node = scene.Instantiate();
        }
        parent.AddChild(node);
        return node;
    }

    /// <summary>
    /// Takes the object out of the tree and keeps it for the next PoolPop of its kind.
    /// </summary>
    public static void PoolPush(ObjectManagerConfig.OBJECT id, Node node)
    {
        if (!GodotObject.IsInstanceValid(node)) return;
        node.GetParent()?.RemoveChild(node);
        if (!Pools.TryGetValue(id, out var pool)) Pools[id] = pool = new Stack<Node>();
        pool.Push(node);
    }

    /// <summary>
    /// Frees every pooled object and every object parked under this node.
    /// </summary>
    public void Clear()
    {
        foreach (var pool in Pools.Values)
            foreach (var node in pool)
                if (GodotObject.IsInstanceValid(node)) node.QueueFree();
        Pools.Clear();
        foreach (var child in GetChildren())
            child.QueueFree();
    }
}
