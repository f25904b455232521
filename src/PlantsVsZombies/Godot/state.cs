/*
 * Holds the persisted state of a zen garden and a System.Text.Json source-generated context for
 * reading and writing it. Members marked JsonRequired must appear in the JSON, and the context
 * rejects unknown members. JsonIgnore members are not saved, so they hold their defaults after a
 * load.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace PlantsVsZombies.Godot;

public enum ZenGardenKind { Rock, Mushroom, Tree, Dirt, Leaf }

/// One plant in the user's garden.
public sealed class ZenGardenPlant {
    [JsonRequired]
    public string Id { get; set; } = "";
    [JsonRequired]
    public string Packet { get; set; } = "";
    [JsonRequired]
    public ZenGardenHabitat Habitat { get; set; }
    /// <summary>
    /// IsAquatic and IsNocturnal are computed from Habitat on each read, so setting Habitat updates
    /// both.
    /// </summary>
    [JsonIgnore]
    public bool IsAquatic => Habitat == ZenGardenHabitat.Water;
    [JsonIgnore]
    public bool IsNocturnal => Habitat == ZenGardenHabitat.Night;
    [JsonRequired]
    public ZenGardenKind Garden { get; set; }
    [JsonRequired]
    public int Slot { get; set; }
    [JsonRequired]
    public int Age { get; set; }
    [JsonRequired]
    public int Waterings { get; set; }
    [JsonRequired]
    public int WaterTarget { get; set; }
    [JsonRequired]
    public long NextCareAt { get; set; }
    [JsonRequired]
    public bool WantsMusic { get; set; }
    [JsonRequired]
    public long HappyUntil { get; set; }
    /// <summary>
    /// These three are optional in JSON, so an input that omits them loads as 0, 0 and false.
    /// </summary>
    public long HappySince { get; set; }
    public long LastWateredAt { get; set; }
    public bool FacingLeft { get; set; }
    [JsonRequired]
    public long ChocolateUntil { get; set; }
    /// <summary>
    /// NextCoinAt is not persisted and reads as 0 right after deserialization.
    /// </summary>
    [JsonIgnore]
    public long NextCoinAt { get; set; }
}

public sealed class ZenGardenCoin {
    public long ProducedAt { get; init; }
    public long CraftedAt { get; init; }
    public long HeadedForYou { get; init; }
}

public enum ZenGardenUpgrade { Faucet, Snail }

[JsonSourceGenerationOptions(UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(ZenGardenState))]
internal partial class ZenGardenJsonContext : JsonSerializerContext { }

/// <summary>
/// Through ZenGardenJsonContext, any JSON property not declared here makes deserialization throw.
/// </summary>
public sealed class ZenGardenState {
    [JsonRequired]
    public List<ZenGardenPlant> Plants { get; set; } = new();
    [JsonRequired]
    public int Fertilizer { get; set; }
    [JsonRequired]
    public int Spray { get; set; }
    [JsonRequired]
    public int Chocolate { get; set; }
    [JsonRequired]
    public bool HasSnail { get; set; }
    /// <summary>
    /// Being a set, a repeated upgrade in the input is stored once; a missing list leaves it empty.
    /// </summary>
    public HashSet<ZenGardenUpgrade> Upgrades { get; set; } = new();
    public int TreeFood { get; set; }
    public int TreeHeight { get; set; }
    [JsonRequired]
    public long SnailAwakeUntil { get; set; }
    public long SnailChocolateUntil { get; set; }
    /// <summary>
    /// These defaults apply only to instances built in code, because JSON input must supply both
    /// values.
    /// </summary>
    [JsonRequired]
    public float SnailX { get; set; } = 94f;
    [JsonRequired]
    public float SnailY { get; set; } = 115f;
    [JsonRequired]
    public ZenGardenKind CurrentGarden { get; set; } = ZenGardenKind.Rock;
    [JsonRequired]
    public long LastObservedTime { get; set; }
    /// <summary>
    /// Dropped coins are not saved, so the list is empty after a load.
    /// </summary>
    [JsonIgnore]
    public List<ZenGardenCoin> Drops { get; set; } = new();
}
