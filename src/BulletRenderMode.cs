/// <summary>How BulletField draws a bullet: static atlas multimesh or animated mesh.</summary>
public enum BulletRenderMode
{
    STATIC,
    ANIMATED_MESH,
    Static = STATIC,
}
