/*
 * A session-scoped card handle paired with a snapshot of that card's cost, timing, cooldown,
 * availability and selection flags.
 */
using System;

namespace DALVEVAN.ModEditor.ModSystem;

public readonly record struct ValriLioCardHandle(Guid SessionId, long Id);

public sealed record ValriLioCardState(
    ValriLioCardHandle Handle,
    string ContentId,
    long Cost,
    double Remaining,
    double Duration,
    bool CoolingDown,
    bool Available,
    bool Selected);
