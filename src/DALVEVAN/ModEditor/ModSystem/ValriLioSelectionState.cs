using System;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Owner ids are compared ignoring case; services keep the lower-case form.</summary>
internal static class ValriLioSelectionState
{
    internal static string Owner(string owner)
        => string.IsNullOrWhiteSpace(owner) ? throw new ArgumentException("Missing mod id.", nameof(owner)) : owner.Trim().ToLowerInvariant();
}
