using System;

namespace PlantsVsZombies.Gameplay.Economy;

/// <summary>
/// Represents a coin produced by a Zen Garden plant.
/// </summary>
public sealed class ZenGardenCoin
{
    /// <summary>
    /// Each new coin gets a fresh 32-hex-digit id without hyphens unless an initializer supplies
    /// one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string PlantId { get; init; }
    public ZenGardenKind Garden { get; init; }
    public int Slot { get; init; }
    public int Value { get; init; }
    public long CreatedAt { get; init; }
    public long ExpiresAt { get; init; }
    public int OffsetX { get; init; }
    public int OffsetY { get; init; }
}
