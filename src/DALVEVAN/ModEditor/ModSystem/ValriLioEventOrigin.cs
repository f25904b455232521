/*
 * Source of an event, stored in its context; notifications default to Gameplay.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public enum ValriLioEventOrigin { Gameplay, InitialBinding, SetupSpawn, RuntimeSpawn, SaveRestore, NetworkReplica }
