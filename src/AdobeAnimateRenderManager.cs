// Stand-in for the atlas renderer's mount warm-up: builds the sprite's definition ahead of its first draw.
public static class AdobeAnimateRenderManager
{
    public static void WarmupRenderMount(AdobeAnimateSprite sprite)
    {
        if (sprite.flashAnimeData != null) AdobeAnimateDefinitionCache.GetOrBuild(sprite.flashAnimeData);
        sprite.QueueRedraw();
    }
}
