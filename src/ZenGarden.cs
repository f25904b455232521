/*
 * Keeps one local user's zen garden as JSON in that user's save data and lets the UI change it
 * only through save-backed transactions. ZenGardenSession loads or seeds the garden state. Each
 * action passes a lambda to Commit, which runs it on a copy of State with a working coin balance.
 * Only when the save layer confirms the new JSON and coin total is the copy applied to the live
 * state. While a save is pending, other actions are refused. ZenGardenShop turns shop entries into
 * session purchases, and ZenGardenPlant is the per-plant record that the state copies and
 * serializes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

public sealed class ZenGardenSession
{
    /// <summary>
    /// The user-dictionary key that the constructor reads and CommitCore writes.
    /// </summary>
    const string SaveKey = "ZenGarden";
    public ZenGardenState State { get; private set; }
    public IReadOnlyDictionary<string, TowerDefensePacketConfig> Catalog => ResourceManager.Instance.GardenPlants;
    readonly string _user;
    bool _created;
    /// <summary>
    /// Set only while CommitCore runs an operation. Operations add to or subtract from it, so Coins
    /// and price checks inside a transaction see the running balance.
    /// </summary>
    long? _transactionCoins;
    public string Message { get; private set; } = "选择水壶，再点击需要浇水的植物。";
    public long Coins => _transactionCoins ?? TowerDefenseManager.Instance.GetCoin();
    /// <summary>
    /// Never earlier than State.LastObservedTime, so a wall clock moved backwards does not rewind
    /// garden timers.
    /// </summary>
    public long Now => Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), State.LastObservedTime);
    /// <summary>
    /// The task from the most recent Commit, so callers can await the last save. It starts as a
    /// completed true.
    /// </summary>
    public Task<bool> PendingSave { get; private set; } = Task.FromResult(true);
    /// <summary>
    /// Throws when there is no current user or a multiplayer room is active. A missing save is
    /// seeded with three random greenhouse plants, each using the current plant count as its slot,
    /// and _created marks that CreateAsync must save it.
    /// </summary>
    ZenGardenSession()
    {
        var saveManager = GameSaveManager.Instance;
        saveManager.EnsureLoaded();
        _user = saveManager.GetUserCurrent();
        if (string.IsNullOrEmpty(_user) || Global.IsMultiplayerMode)
            throw new InvalidOperationException("请先选择本地用户并退出联机房间，再进入花园。");
        bool exists = saveManager.GetUserDictionary(_user).TryGetValue(SaveKey, out Variant value);
        State = exists ? ReadSavedGarden(value.AsString()) : new ZenGardenState();
        if (!exists)
        {
            for (int index = 0; index < 3; ++index)
            {
                string packet = RandomPlant();
                State.Add(packet, Habitat(Catalog[packet]), ZenGardenKind.Greenhouse, State.Plants.Count, Now);
            }
            _created = true;
        }
        State.Resume(Now);
    }
    // 存档由用户可编辑的 JSON 恢复。已删除植物或非法数据只重置受影响对象。
    internal static ZenGardenState ReadSavedGarden(string json)
    {
        var deserialized = JsonSerializer.Deserialize(json, ZenGardenJsonContext.Default.ZenGardenState);
        var state = deserialized ?? throw new InvalidOperationException("花园存档无法读取，已保留原数据。");
        var plants = ResourceManager.Instance.GardenPlants;
        state.Plants?.RemoveAll(plant => plant != null && !string.IsNullOrWhiteSpace(plant.Packet)
            && (!plants.ContainsKey(plant.Packet) || !ZenGardenAnimation.HasPottedBounds(plant.Packet)));
        state.Validate();
        foreach (var plant in state.Plants)
            plant.Habitat = Habitat(plants[plant.Packet]);
        return state;
    }
    public bool IsSaving { get; private set; }
    public static async Task<ZenGardenSession> CreateAsync()
    {
        // 花园按需创建，玩法资源和全部图集只在用户实际进入花园时补齐。
        await ResourceManager.Instance.EnsureFullGameplayResourcesReadyAsync();
        var session = new ZenGardenSession();
        GameSaveManager.Instance.PrepareUserValueSave();
        // A freshly seeded garden is saved at once. If the save is refused, no session is
        // returned.
        if (session._created && !await session.Save())
            throw new InvalidOperationException("花园创建失败：" + session.Message);
        return session;
    }
    /// <summary>
    /// For example, grid types {WATER} with sleepTime "Day" give NocturnalAquatic, while {WATER,
    /// GROUND} with any other sleepTime give Land.
    /// </summary>
    public static ZenGardenHabitat Habitat(TowerDefensePacketConfig packet)
    {
        var character = packet.characterConfig;
        // 只能种在水面的植物归水族馆；可上陆地的水生植物仍属于温室。
        bool aquatic = character.plantGridType.Contains(TowerDefenseEnum.PLANTGRIDTYPE.WATER)
            && !character.plantGridType.Contains(TowerDefenseEnum.PLANTGRIDTYPE.GROUND);
        bool night = character.sleepTime == "Day";
        return aquatic ? (night ? ZenGardenHabitat.NocturnalAquatic : ZenGardenHabitat.Aquatic)
            : (night ? ZenGardenHabitat.Nocturnal : ZenGardenHabitat.Land);
    }
    /// <summary>
    /// Built on the first call and then cached for the life of the process, so later catalog
    /// changes are not picked up.
    /// </summary>
    static List<string> _plantablePackets;
    static List<string> PlantablePackets() => _plantablePackets ??= ResourceManager.Instance.GardenPlants
        .Where(entry => entry.Value.characterConfig is TowerDefensePlantConfig plant && !plant.summonOnly
            && ZenGardenAnimation.HasPottedBounds(entry.Key))
        .Select(entry => entry.Key).ToList();
    string RandomPlant()
    {
        var packets = PlantablePackets();
        // Falls back to the first catalog key when no entry qualifies. An empty catalog makes
        // First throw.
        return packets.Count == 0 ? Catalog.Keys.First() : packets[Random.Shared.Next(packets.Count)];
    }
    public async Task<bool> AwardBattleReward(bool chocolate)
    {
        // 盆栽礼物存入温室。
        return await Commit(() =>
        {
            if (chocolate)
            {
                // Chocolate stock is capped at 10, the same cap CanBuySupply uses.
                if (!State.HasSnail || State.Chocolate >= 10)
                {
                    Message = "请先购买蜗牛，并为巧克力留出库存。";
                    return false;
                }
                ++State.Chocolate;
                Message = "捡到一份巧克力，已经放进花园。";
            }
            else
            {
                // Picks the lowest free greenhouse slot, or -1 when every slot is taken.
                int slot = Enumerable.Range(0, ZenGardenState.Capacity(ZenGardenKind.Greenhouse))
                    .FirstOrDefault(index => !State.Plants.Any(plant => plant.Garden == ZenGardenKind.Greenhouse && plant.Slot == index), -1);
                if (slot < 0)
                {
                    Message = "温室已经放满了，无法收取这份盆栽礼物。";
                    return false;
                }
                string packet = RandomPlant();
                State.Add(packet, Habitat(Catalog[packet]), ZenGardenKind.Greenhouse, slot, Now);
                Message = "捡到一盆随机幼苗，已经送到温室。";
            }
            return true;
        });
    }
    /// <summary>
    /// CommitCore runs synchronously up to its first await, and IsSaving is set before then. That
    /// makes a second call during the save take this early return.
    /// </summary>
    Task<bool> Commit(Func<bool> operation)
    {
        if (IsSaving)
        {
            Message = "上一操作仍在保存。";
            return Task.FromResult(false);
        }
        // 操作先在状态副本上运行，只在存档确认后提交。
        return PendingSave = CommitCore(operation);
    }
    /// <summary>
    /// Also rejects the transaction if the active save user has changed since the session was
    /// created.
    /// </summary>
    async Task<bool> CommitCore(Func<bool> operation)
    {
        if (GameSaveManager.Instance.GetUserCurrent() != _user || IsSaving)
        {
            Message = "当前用户已切换或上一操作仍在保存。";
            return false;
        }
        long profile = TowerDefensePerfProfiler.Begin();
        var original = State;
        var candidate = original.Copy();
        // Swapping in the copy makes every State access inside operation touch only the candidate.
        State = candidate;
        _transactionCoins = TowerDefenseManager.Instance.GetCoin();
        bool changed;
        long expectedCoins;
        try
        {
            changed = operation();
            expectedCoins = _transactionCoins.Value;
        }
        finally
        {
            State = original;
            _transactionCoins = null;
        }
        if (!changed)
        {
            // A declined operation is not saved, but anything it changed on the candidate is still
            // copied into the live state.
            original.Apply(candidate);
            TowerDefensePerfProfiler.End("zenGarden.transaction.prepare", profile);
            return false;
        }
        IsSaving = true;
        string next = JsonSerializer.Serialize(candidate, ZenGardenJsonContext.Default.ZenGardenState);
        TowerDefensePerfProfiler.End("zenGarden.transaction.prepare", profile);
        bool confirmed;
        try
        {
            // expectedCoins carries the working balance. For example, 3000 coins minus PlantPrice
            // 2500 sends 500 along with the new JSON.
            confirmed = await GameSaveManager.Instance.TrySaveUserValueAsync(_user, SaveKey, next, expectedCoins);
            profile = TowerDefensePerfProfiler.Begin();
            if (confirmed)
            {
                // The live snail position is kept over the candidate's, so saving does not reset
                // where the snail currently is.
                candidate.SnailX = original.SnailX; candidate.SnailY = original.SnailY;
                original.Apply(candidate);
            }
            else
            {
                // On failure the original was never touched, so the in-memory garden matches the
                // last confirmed save.
                Message = "保存失败，本次操作已撤销。请稍后重试。";
            }
            TowerDefensePerfProfiler.End("zenGarden.transaction.publish", profile);
        }
        finally
        {
            IsSaving = false;
        }
        return confirmed;
    }
    /// <summary>
    /// Saves only when Advance reports that something changed.
    /// </summary>
    public async Task<bool> Tick() => await Commit(() => State.Advance(Now));
    public async Task<bool> SwitchGarden(ZenGardenKind garden)
    {
        // Preconditions like this one read the live state before any transaction starts.
        if (!State.IsGardenUnlocked(garden))
        {
            Message = "请先在商店购买这个花园。";
            return false;
        }
        return await Commit(() =>
        {
            State.CurrentGarden = garden;
            State.Resume(Now);
            Message = "点击植物照料；跨花园搬运请使用手推车。";
            return true;
        });
    }
    public async Task<bool> Care(string id, ZenGardenTool tool)
    {
        if (!State.CanUseTool(tool))
        {
            Message = "请先在商店购买这个工具。";
            return false;
        }
        return await Commit(() =>
        {
            // Single throws when the id is missing or duplicated. The throw goes through
            // CommitCore's finally, so nothing is applied.
            var plant = State.Plants.Single(entry => entry.Id == id);
            var result = State.Care(plant, tool, Now, out var text);
            Message = text;
            return result;
        });
    }
    public async Task<bool> Collect(string id)
    {
        return await Commit(() =>
        {
            var coins = State.Collect(id, Now);
            // Zero coins means nothing was ready, so nothing is saved.
            if (coins == 0) return false;
            _transactionCoins += coins;
            Message = $"收取了 {coins} 金币。";
            return true;
        });
    }
    public async Task<bool> Move(string id, int slot)
    {
        var plant = State.Plants.Single(entry => entry.Id == id);
        // A plant in the wheelbarrow needs the Wheelbarrow tool, and any other plant needs the
        // Cart. The destination is always the current garden.
        if (!State.IsGardenUnlocked(State.CurrentGarden) || !State.CanUseTool(plant.Garden == ZenGardenKind.Wheelbarrow ? ZenGardenTool.Wheelbarrow : ZenGardenTool.Cart))
        {
            Message = "请先购买相应的搬运工具和花园。";
            return false;
        }
        return await Commit(() =>
        {
            // The plant is looked up again because inside the transaction State is the copy, while
            // plant above belongs to the live state.
            var target = State.Plants.Single(entry => entry.Id == id);
            bool moved = State.Move(target, State.CurrentGarden, slot);
            Message = moved ? "搬运完成。" : "目标位置已占用，或植物不适合这个花园。水族馆只接受水生植物。";
            return moved;
        });
    }
    public async Task<bool> PutInWheelbarrow(string id)
    {
        if (!State.CanUseTool(ZenGardenTool.Wheelbarrow))
        {
            Message = "请先在商店购买手推车。";
            return false;
        }
        return await Commit(() =>
        {
            var plant = State.Plants.Single(entry => entry.Id == id);
            // The wheelbarrow garden has one usable position, slot 0.
            bool moved = State.Move(plant, ZenGardenKind.Wheelbarrow, 0);
            Message = moved ? "植物已放进手推车，切换花园后点击手推车，再点击空位。" : "手推车里已经有一株植物。";
            return moved;
        });
    }
    /// <summary>
    /// Writes the current state unchanged, which is how CreateAsync persists a newly seeded garden.
    /// </summary>
    public async Task<bool> Save() => await Commit(() => true);
    public const int PlantPrice = 2500;
    public async Task<bool> BuyRandomPlant(int slot)
    {
        return await Commit(() =>
        {
            // These checks run inside the transaction, so Coins is the working balance and a
            // failed check leaves both coins and plants alone.
            if (Coins < PlantPrice || slot < 0 || slot >= ZenGardenState.Capacity(ZenGardenKind.Greenhouse)
                || State.Plants.Any(plant => plant.Garden == ZenGardenKind.Greenhouse && plant.Slot == slot))
            {
                Message = "金币不足或目标位置已被占用。";
                return false;
            }
            string packet = RandomPlant();
            State.Add(packet, Habitat(Catalog[packet]), ZenGardenKind.Greenhouse, slot, Now);
            _transactionCoins -= PlantPrice;
            Message = "新盆栽已放好，选择水壶开始照料吧！";
            return true;
        });
    }
    public async Task<bool> Sell(string id)
    {
        return await Commit(() =>
        {
            var plant = State.Plants.Single(entry => entry.Id == id);
            int price = ZenGardenState.SellPrice(plant);
            State.Plants.Remove(plant);
            _transactionCoins += price;
            Message = $"出售完成，获得 {price} 金币。";
            return true;
        });
    }
    public async Task<bool> BuySupply(ZenGardenTool supply)
    {
        return await Commit(() =>
        {
            // ZenGardenTool.None stands for the snail; the shop maps the "Snail" key to it.
            int price = supply switch { ZenGardenTool.Fertilizer => 750, ZenGardenTool.Spray => 1000, ZenGardenTool.Chocolate => 1000, ZenGardenTool.TreeFood => PlantPrice, ZenGardenTool.None => 3000, _ => throw new ArgumentOutOfRangeException(nameof(supply)) };
            if (Coins < price || !CanBuySupply(supply))
            {
                Message = "金币不足、库存已满，或尚未解锁这个商品。";
                return false;
            }
            _transactionCoins -= price;
            switch (supply)
            {
                case ZenGardenTool.Fertilizer: State.Fertilizer += 5; break;
                case ZenGardenTool.Spray: State.Spray += 5; break;
                case ZenGardenTool.Chocolate: ++State.Chocolate; break;
                case ZenGardenTool.TreeFood: ++State.TreeFood; break;
                // A bought snail starts awake for 180 seconds.
                case ZenGardenTool.None: State.HasSnail = true; State.SnailAwakeUntil = Now + 180; break;
            }
            Message = "购买成功。";
            return true;
        });
    }
    /// <summary>
    /// Checks allow one more purchase at 15 fertilizer or spray, so stock can reach 20. Tree food
    /// needs Tree of Wisdom and at most 10 in stock.
    /// </summary>
    public bool CanBuySupply(ZenGardenTool supply) => supply switch
    {
        ZenGardenTool.Fertilizer => State.Fertilizer <= 15,
        ZenGardenTool.Spray => State.Spray <= 15,
        ZenGardenTool.TreeFood => State.TreeFood <= 10 && State.Upgrades.Contains(ZenGardenUpgrade.TreeOfWisdom),
        ZenGardenTool.Chocolate => State.Chocolate < 10,
        ZenGardenTool.None => !State.HasSnail,
        _ => false
    };
    public async Task<bool> WakeSnail(bool chocolate)
    {
        return await Commit(() =>
        {
            // Works only in the greenhouse and not during an active chocolate period. Chocolate
            // needs stock, and a plain wake only works once the snail is asleep.
            if (!State.HasSnail || State.CurrentGarden != ZenGardenKind.Greenhouse || State.SnailChocolateUntil > Now
                || (chocolate ? State.Chocolate <= 0 : State.SnailAwakeUntil > Now))
            {
                Message = "蜗牛现在不需要唤醒或喂食。";
                return false;
            }
            if (chocolate)
            {
                --State.Chocolate;
                State.SnailChocolateUntil = Now + 3_600;
            }
            // For example, at Now 1000 with SnailAwakeUntil 900, a plain wake gives 1180 and
            // chocolate gives 4600. A later awake time is never shortened.
            State.SnailAwakeUntil = Math.Max(State.SnailAwakeUntil, Now + (chocolate ? 3_600 : 180));
            Message = chocolate ? "蜗牛会自动收币一小时。" : "蜗牛醒了，会自动收币三分钟。";
            return true;
        });
    }
    // 手推车需要先解锁蘑菇园或水族馆。
    public bool CanBuyUpgrade(ZenGardenUpgrade upgrade) => !State.Upgrades.Contains(upgrade)
        && (upgrade != ZenGardenUpgrade.Wheelbarrow || State.IsGardenUnlocked(ZenGardenKind.Mushroom) || State.IsGardenUnlocked(ZenGardenKind.Aquarium));
    public async Task<bool> BuyUpgrade(ZenGardenUpgrade upgrade, int cost)
    {
        // 价格跟随商店表配置；这里确认归属、解锁条件和余额后写入升级。
        return await Commit(() =>
        {
            // Enum.IsDefined rejects numeric values with no named upgrade, and a zero or negative
            // cost from the shop table is refused.
            if (!Enum.IsDefined(upgrade) || cost <= 0 || Coins < cost || !CanBuyUpgrade(upgrade))
            {
                Message = "金币不足、已经购买，或需要先购买蘑菇园或水族馆。";
                return false;
            }
            State.Upgrades.Add(upgrade);
            // Tree of Wisdom starts at height 1 and comes with 5 tree food.
            if (upgrade == ZenGardenUpgrade.TreeOfWisdom) { State.TreeHeight = 1; State.TreeFood += 5; }
            _transactionCoins -= cost;
            Message = "购买成功，返回花园即可使用。";
            return true;
        });
    }
    public bool IsWaterTarget(ZenGardenPlant plant, Vector2 position)
    {
        if (plant.Garden != State.CurrentGarden || State.Need(plant, Now) != ZenGardenNeed.Water) return false;
        // The hit box reaches 70 left, 90 right and 80 up or down from position. At (100,100) it
        // covers (30,20)–(190,180) and is tested against the slot origin plus (40,40).
        var rect = new Rect2(position - new Vector2(70, 80), new Vector2(160, 160));
        return rect.HasPoint(ZenGardenBoard.GetSlotOrigin(plant.Garden, plant.Slot) + new Vector2(40, 40));
    }
    internal Task<bool> WaterPlants(string[] targets) => Commit(() =>
    {
        // More than one target requires the gold watering can. Otherwise the call fails without
        // setting a message.
        if (targets.Length > 1 && !State.Upgrades.Contains(ZenGardenUpgrade.GoldWateringCan)) return false;
        int watered = 0; long now = Now;
        foreach (string id in targets)
        {
            // Unlike other actions, unknown ids or plants in another garden are skipped rather
            // than throwing.
            var plant = State.Plants.Find(entry => entry.Id == id && entry.Garden == State.CurrentGarden);
            if (plant != null && State.Care(plant, ZenGardenTool.Water, now, out _)) ++watered;
        }
        Message = watered > 0 ? $"已为 {watered} 株植物浇水。" : "附近的植物暂时不需要浇水。";
        return watered > 0;
    });
    /// <summary>
    /// The height cap keeps ++TreeHeight from overflowing.
    /// </summary>
    public bool CanFeedTree => State.CanUseTool(ZenGardenTool.TreeFood) && State.TreeFood > 0 && State.TreeHeight < int.MaxValue;
    public async Task<bool> FeedTree()
    {
        return await Commit(() =>
        {
            if (!CanFeedTree)
            {
                Message = (string)TranslationServer.Translate("ZEN_WISDOM_NEEDS_FOOD");
                return false;
            }
            --State.TreeFood; ++State.TreeHeight;
            // The translated text carries a {Height} placeholder that is filled with the new
            // height.
            Message = ((string)TranslationServer.Translate("ZEN_WISDOM_GREW")).Replace("{Height}", State.TreeHeight.ToString());
            return true;
        });
    }
}
/// <summary>
/// Maps shop stage entries onto session purchases and always returns the session's Message,
/// including when a purchase is refused.
/// </summary>
public static class ZenGardenShop
{
    // 商店表提供展示名、花色和图标；真正的可购买性仍由花园存档临时确认。
    public static async Task<string> Purchase(ZenGardenSession session, ShopItemStageConfig stage)
    {
        if (stage.saveType == "ZenGardenPlant")
        {
            // Chooses the lowest free greenhouse slot before buying, since BuyRandomPlant needs a
            // target slot.
            int slot = Enumerable.Range(0, ZenGardenState.Capacity(ZenGardenKind.Greenhouse))
                .FirstOrDefault(index => !session.State.Plants.Any(plant => plant.Garden == ZenGardenKind.Greenhouse && plant.Slot == index), -1);
            if (slot < 0) return "温室已经放满了，请先腾出一个位置。";
            await session.BuyRandomPlant(slot);
        }
        else if (stage.saveType == "ZenGardenUpgrade")
        {
            // Enum.Parse throws when saveKey names no upgrade.
            await session.BuyUpgrade(Enum.Parse<ZenGardenUpgrade>(stage.saveKey), stage.cost);
        }
        else
        {
            var supply = stage.saveKey == "Snail" ? ZenGardenTool.None : Enum.Parse<ZenGardenTool>(stage.saveKey);
            await session.BuySupply(supply);
        }
        return session.Message;
    }
}
/// <summary>
/// One plant's saved record. Every property is a value type or a string, so the shallow Copy gives
/// an independent snapshot for a transaction.
/// </summary>
public sealed class ZenGardenPlant
{
    /// <summary>
    /// Stored in JSON but recomputed from the catalog by ReadSavedGarden on load.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public ZenGardenHabitat Habitat { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAquatic => Habitat is ZenGardenHabitat.Aquatic or ZenGardenHabitat.NocturnalAquatic;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsNocturnal => Habitat is ZenGardenHabitat.Nocturnal or ZenGardenHabitat.NocturnalAquatic;
    /// <summary>
    /// Properties marked JsonRequired must appear in saved JSON, or deserialization throws; the
    /// unmarked ones default to zero or false when absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public ZenGardenKind Garden { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public int Slot { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public int Age { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public int Waterings { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public int WaterTarget { get; set; } = 3;
    [System.Text.Json.Serialization.JsonRequired]
    public long NextCareAt { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public bool WantsMusic { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public long HappyUntil { get; set; }
    public long HappySince { get; set; }
    public long LastWateredAt { get; set; }
    public bool FacingLeft { get; set; }
    [System.Text.Json.Serialization.JsonRequired]
    public long ChocolateUntil { get; set; }
    /// <summary>
    /// Not serialized, so it is zero after every load.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long NextCoinAt { get; set; }
    internal ZenGardenPlant Copy() => (ZenGardenPlant)MemberwiseClone();
    /// <summary>
    /// Copies every property in place, so code holding a reference to this plant sees the committed
    /// values.
    /// </summary>
    internal void Apply(ZenGardenPlant source)
    {
        Id = source.Id; Packet = source.Packet; Habitat = source.Habitat; Garden = source.Garden; Slot = source.Slot; Age = source.Age; Waterings = source.Waterings;
        WaterTarget = source.WaterTarget;
        NextCareAt = source.NextCareAt; WantsMusic = source.WantsMusic; HappyUntil = source.HappyUntil; HappySince = source.HappySince; LastWateredAt = source.LastWateredAt; FacingLeft = source.FacingLeft; ChocolateUntil = source.ChocolateUntil;
        NextCoinAt = source.NextCoinAt;
    }
    [System.Text.Json.Serialization.JsonRequired]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [System.Text.Json.Serialization.JsonRequired]
    public string Packet { get; set; } = "";
}
