/*
 * Declares BulletField's nested types: a three-way outcome for changing a bullet in place, a
 * per-bullet kernel callback, and two signals reporting landings and why a bullet's lifecycle
 * ended.
 */
using System.Runtime.CompilerServices;
using Godot;
using static TowerDefenseEnum;

public partial class BulletField : Node2D
{
    private enum BulletChangeInPlaceResult
    {
        RequiresReplacement,
        Changed,
        Rejected
    }

    /// <summary>
    /// The bullet is passed by ref so a callback can alter the stored data, not a copy.
    /// </summary>
    private delegate void KernelCallback(ProjectileBehaviorKernel kernel, int index, ref BulletData bullet);

    [Signal]
    public delegate void LandOverEventHandler(Vector2 pos, Vector2I gridPos, ulong sourceInstanceId,
        CHARACTER_CAMP sourceCamp, float fireDirection);

    public enum BulletLifecycleTerminalReason
    {
        Landed,
        BlockedBounce,
        Despawned
    }

    [Signal]
    public delegate void BulletLifecycleEndedEventHandler(TowerDefenseCharacter source, int ownerSequence, int slot,
        BulletLifecycleTerminalReason reason);
}
