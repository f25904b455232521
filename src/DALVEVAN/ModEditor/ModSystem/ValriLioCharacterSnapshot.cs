/*
 * Immutable records that carry a character's state and a lifecycle phase to extension handlers.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioCharacterSnapshot(
    ValriLioEntityHandle Handle,
    string ContentKey,
    int Column,
    int Row,
    int Camp,
    double Hitpoints,
    bool Dead,
    bool Removing
);

public sealed record ValriLioCharacterLifecycleEvent(
    ValriLioCharacterSnapshot Character,
    string Phase
);
