/// <summary>
/// How other characters may target this one: by projectiles, and by carriers (ghosts, bungees).
/// </summary>
public sealed class TargetRegistrationComponent
{
    public bool canProjectileCheck = true;
    public bool canCarry = true;
    public bool IsReleased { get; private set; }

    // A released character can no longer be targeted.
    public void Release()
    {
        IsReleased = true;
        canProjectileCheck = false;
        canCarry = false;
    }
}
