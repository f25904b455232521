using System.Linq;
using Godot;

public partial class BulletField : Node2D
{
	/// <summary>How a config's projectile scene is drawn by the field, or why it cannot be.</summary>
	private readonly record struct RenderTemplate(
		bool IsValid,
		string ErrorCode,
		string ErrorReason,
		BulletRenderMode RenderMode,
		int AnimationDefinitionId,
		Vector2 AnimationOffset,
		float AnimationTimeScale);

	/// <summary>
	/// A scene with a Sprite2D (or an external-atlas part) is drawn from the static atlas; one with
	/// an AdobeAnimateSprite becomes an animated-mesh definition.
	/// </summary>
	private RenderTemplate GetOrCreateRenderTemplate(TowerDefenseProjectileConfig config)
	{
		if (TryPrepareStaticRenderTemplate(config, out string staticReason))
			return new RenderTemplate(true, string.Empty, string.Empty, BulletRenderMode.STATIC, -1, Vector2.Zero, 1f);
		if (!TryGetAnimatedVisualTemplate(config, out AdobeAnimateData data, out Vector2 offset, out float timeScale))
			return new RenderTemplate(false, "E_STATIC_RENDER_UNSUPPORTED", staticReason, BulletRenderMode.STATIC, -1, Vector2.Zero, 1f);
		return new RenderTemplate(true, string.Empty, string.Empty, BulletRenderMode.ANIMATED_MESH,
			AnimRenderer.AddDefinition(data), offset, timeScale);
	}

	/// <summary>Instantiates the scene only to read its animation; the instance is always freed.</summary>
	private static bool TryGetAnimatedVisualTemplate(TowerDefenseProjectileConfig config, out AdobeAnimateData data, out Vector2 offset, out float timeScale)
	{
		data = null;
		offset = Vector2.Zero;
		timeScale = 1f;
		if (config?.projectileScene == null) return false;
		Node instance = null;
		try
		{
			instance = config.projectileScene.Instantiate();
			var sprite = instance as AdobeAnimateSprite ?? instance.FindChildren("*", "", recursive: true, owned: false).OfType<AdobeAnimateSprite>().FirstOrDefault();
			if (sprite?.flashAnimeData == null || sprite.flashAnimeData.frameMax <= 0) return false;
			data = sprite.flashAnimeData;
			offset = sprite.Position + sprite.offset;
			timeScale = (float)sprite.timeScale;
			return true;
		}
		finally
		{
			if (GodotObject.IsInstanceValid(instance)) instance.Free();
		}
	}
}
