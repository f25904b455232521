// Stand-in for the renderer's slice list: the stand-in definitions hold no atlas pages, so there is no slice to draw.
using System.Collections.Generic;

public static class AdobeAnimateDrawItemBuilder
{
    public static void Build(AdobeAnimateSprite.RenderSnapshot snapshot, List<AdobeAnimateDrawItem> items)
    {
    }
}
