/*
 * Restarts every child particle emitter when ready, then frees the node after releaseDelay
 * seconds, never sooner than 0.1 seconds.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseProjectileEffectMagicFumeSplit : TowerDefenseProjectileEffectBase
{
    [Export]
    public float releaseDelay = 1.1f;

	public override void _Ready()
	{
		foreach (Node child in GetChildren())
		{
			if (child is GpuParticles2D particle)
			{
				particle.Restart();
			}
		}

		CreateTween().TweenCallback(Callable.From(QueueFree)).SetDelay(Mathf.Max(0.1f, releaseDelay));
	}
}
