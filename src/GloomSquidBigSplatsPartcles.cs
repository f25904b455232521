using Godot;

[GlobalClass]
public partial class GloomSquidBigSplatsPartcles : GPUParticles2DOnece;
