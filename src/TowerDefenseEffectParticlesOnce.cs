/*
 * Runs a group of GPU particle systems as one shot and disposes of the holder when the last one
 * finishes. Collect gathers every particle system under a root. Track makes each one-shot and
 * counts it down through its Finished signal, and Refresh resets the count and restarts them all.
 * Finish then takes one of three ends: a retained holder is hidden, disabled and pushed on a
 * per-scene stack that TrySpawnRetained pops from; a pooled one goes back to ObjectManager; any
 * other is freed. Scenes found to hold no particles are remembered and not instantiated again.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// Plays its particle systems once, then frees itself, goes back to the object pool (objectId) or,
/// when spawned retained, waits hidden to be spawned again.
/// </summary>
[GlobalClass]
public partial class TowerDefenseEffectParticlesOnce : TowerDefenseEffectBase
{
    public ObjectManagerConfig.OBJECT objectId = ObjectManagerConfig.OBJECT.NOONE;

    private readonly List<GpuParticles2D> _particles = new();
    private int _pending;
    private PackedScene _retainedScene;

    /// <summary>
    /// Idle retained holders, keyed by the scene they were made from; the stacks are static, so
    /// every holder shares them.
    /// </summary>
    private static readonly Dictionary<PackedScene, Stack<TowerDefenseEffectParticlesOnce>> Retained = new();
    private static readonly HashSet<PackedScene> NotParticles = new();

    public static TowerDefenseEffectParticlesOnce Create() => new();

    public void Init(PackedScene scene) => InitScene(scene.Instantiate<Node2D>());

    /// <summary>Takes the node as its child and plays every particle system in it.</summary>
    public void InitScene(Node2D scene)
    {
        if (scene.GetParent() == null)
            AddChild(scene);
        Collect(scene);
    }

    private void Collect(Node root)
    {
        // The root counts when it is itself a particle system, since FindChildren searches only
        // its descendants; the Contains checks keep a node from being tracked, and its Finished
        // handler added, twice.
        if (root is GpuParticles2D own && !_particles.Contains(own))
            Track(own);
        foreach (var node in root.FindChildren("*", "GPUParticles2D", true, false))
            if (node is GpuParticles2D particles && !_particles.Contains(particles))
                Track(particles);
    }

    private void Track(GpuParticles2D particles)
    {
        _particles.Add(particles);
        particles.OneShot = true;
        particles.Finished += () =>
        {
            if (--_pending == 0)
                Finish();
        };
    }

    public override void _Ready()
    {
        base._Ready();
        // A holder built through InitScene already tracks its particles; one instanced from its
        // own scene finds them here.
        if (_particles.Count == 0)
            Collect(this);
        Refresh();
    }

    /// <summary>Starts the shot again from the beginning.</summary>
    public void Refresh()
    {
        Visible = true;
        ProcessMode = ProcessModeEnum.Inherit;
        // Each Finished signal lowers this count, and the shot ends when it reaches zero; a holder
        // with no particles ends at once.
        _pending = _particles.Count;
        if (_pending == 0)
        {
            Finish();
            return;
        }
        foreach (var particles in _particles)
            particles.Restart();
    }

    private void Finish()
    {
        if (_retainedScene != null)
        {
            Visible = false;
            ProcessMode = ProcessModeEnum.Disabled;
            if (!Retained.TryGetValue(_retainedScene, out var idle))
                Retained[_retainedScene] = idle = new Stack<TowerDefenseEffectParticlesOnce>();
            idle.Push(this);
        }
        else if (objectId != ObjectManagerConfig.OBJECT.NOONE)
            ObjectManager.PoolPush(objectId, this);
        else
            QueueFree();
    }

    /// <summary>
    /// Spawns a particle scene under parent, reusing a finished one of the same scene. False when
    /// the scene holds no particles (then it is not tried again).
    /// </summary>
    public static bool TrySpawnRetained(PackedScene scene, Node2D parent, Vector2I gridPos, Vector2 globalPosition,
        out TowerDefenseEffectParticlesOnce effect)
    {
        effect = null;
        if (scene == null || !IsInstanceValid(parent) || NotParticles.Contains(scene))
            return false;
        if (Retained.TryGetValue(scene, out var idle))
            while (effect == null && idle.Count > 0)
            {
                var candidate = idle.Pop();
                // Holders that are no longer valid or no longer in the tree are popped and dropped
                // rather than reused.
                if (IsInstanceValid(candidate) && candidate.IsInsideTree())
                    effect = candidate;
            }
        if (effect == null)
        {
            var node = scene.Instantiate();
            if (node is TowerDefenseEffectParticlesOnce own)
                effect = own;
            else if (node is GpuParticles2D particles)
            {
                effect = Create();
                effect.InitScene(particles);
            }
            else
            {
                node.Free();
                NotParticles.Add(scene);
                return false;
            }
            // Only holders made here are tagged with the scene, so only they return to the
            // retained stacks when they finish.
            effect._retainedScene = scene;
        }
        if (effect.GetParent() != parent)
        {
            effect.GetParent()?.RemoveChild(effect);
            parent.AddChild(effect);
        }
        effect.gridPos = gridPos;
        effect.GlobalPosition = globalPosition;
        effect.Refresh();
        return true;
    }
}
