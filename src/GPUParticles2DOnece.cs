using Godot;

/// <summary>
/// Particles that emit one shot; standing alone they free themselves when done, inside a
/// TowerDefenseEffectParticlesOnce that effect decides.
/// </summary>
[GlobalClass]
public partial class GPUParticles2DOnece : GpuParticles2D
{
    public override void _Ready()
    {
        OneShot = true;
        Emitting = true;
        Finished += () =>
        {
            if (GetParent() is not TowerDefenseEffectParticlesOnce)
                QueueFree();
        };
    }
}
