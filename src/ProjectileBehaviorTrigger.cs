/// <summary> Why BulletField offers a behaviour kernel the chance to continue a bullet. </summary>
public enum ProjectileBehaviorTrigger
{
    Hit,
    Land
}
