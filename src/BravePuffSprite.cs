/*
 * Alternates the sprite between two textures: _Ready shows frameA, defaulting it to the current
 * texture, then _Process swaps frameA and frameB every frameInterval seconds.
 */
using Godot;

// Set frame directly on _Ready.
public partial class BravePuffSprite : Sprite2D
{
    [Export] public double frameInterval = 0.09;

    [Export] public Texture2D frameA;
    [Export] public Texture2D frameB;

    private double _elapsed = 0;
    private bool _second = false;

	public override void _Ready()
	{
		if (!GodotObject.IsInstanceValid(frameA))
		{
			frameA = Texture;
		}
		if (GodotObject.IsInstanceValid(frameA))
		{
			Texture = frameA;
		}
	}

	public override void _Process(double delta)
	{
		if (!GodotObject.IsInstanceValid(frameB)) return;
		if (!double.IsFinite(frameInterval) || frameInterval <= 0) return;

		_elapsed += delta;
		if (_elapsed < frameInterval) return;
		// Keeps the overshoot, so 0.1 elapsed against 0.09 carries 0.01 into the next interval.
		_elapsed -= frameInterval;
		_second = !_second;
		var targetFrame = _second ? frameB : frameA;
		if (GodotObject.IsInstanceValid(targetFrame))
		{
			Texture = targetFrame;
		}
	}
}
