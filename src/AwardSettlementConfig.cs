/*
 * Holds three editor-assigned textures for an award settlement display.
 */
using Godot;

/// <summary>
/// 所显示内容的资源
/// </summary>
[GlobalClass]
public partial class AwardSettlementConfig : Resource
{
	[Export]
	public Texture2D? texture;

	[Export]
	public Texture2D? background;

	[Export]
	public Texture2D? image;
}
