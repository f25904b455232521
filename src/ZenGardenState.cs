/*
 * Holds the saved state of a player's garden (potted plants, tool stocks, snail, tree, upgrades
 * and the garden on view) and runs the care, growth and coin rules over it. Callers pass Unix
 * seconds as now. Observe folds each reading into LastObservedTime so time never runs backward,
 * and Resume, Add, Care and Advance all start there. Need works out what a plant wants from its
 * age, placement, rest timer and daily refresh, and Care applies one tool against that need.
 * Advance, called repeatedly, expires coins, ends happiness, resets daily needs and drops coins
 * from happy plants in the current garden. Drops live only in memory, and Copy and Apply move a
 * whole snapshot between instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using PlantsVsZombies.Gameplay.Economy;

/// <summary>
/// 玩家花园的植物、道具、升级与掉落状态。
/// </summary>
public sealed class ZenGardenState
{
    /// <summary>
    /// Plants from every garden, each located by its own Garden and Slot; Validate requires unique
    /// ids and unique (Garden, Slot) pairs.
    /// </summary>
    [JsonRequired]
    public List<ZenGardenPlant> Plants { get; set; } = [];
    [JsonRequired]
    public int Fertilizer { get; set; } = 9;
    [JsonRequired]
    public int Spray { get; set; } = 5;
    [JsonRequired]
    public int Chocolate { get; set; } = 3;
    [JsonRequired]
    public bool HasSnail { get; set; }
    public int TreeFood { get; set; }
    public int TreeHeight { get; set; }
    [JsonRequired]
    public long SnailAwakeUntil { get; set; }
    public long SnailChocolateUntil { get; set; }
    public HashSet<ZenGardenUpgrade> Upgrades { get; set; } = [];

    [JsonRequired]
    public float SnailX { get; set; } = 100f;
    [JsonRequired]
    public float SnailY { get; set; } = 460f;

    [JsonRequired]
    public ZenGardenKind CurrentGarden { get; set; }
    /// <summary>
    /// Highest time seen through Observe; Need and Collect also compare against it, so a clock set
    /// backward cannot reopen finished rests or revive expired coins.
    /// </summary>
    [JsonRequired]
    public long LastObservedTime { get; set; }
    /// <summary>
    /// Coins on the ground. They are not serialized, so a loaded state starts with none, and each
    /// expires 60 seconds after it drops.
    /// </summary>
    [JsonIgnore]
    public List<ZenGardenCoin> Drops { get; } = [];

    /// <summary>
    /// Slot count per garden, used as the exclusive upper bound for Slot in Validate, Add and Move;
    /// WisdomTree has zero, so no plant can be placed or loaded there, and the wheelbarrow holds
    /// one.
    /// </summary>
    public static int Capacity(ZenGardenKind garden) => garden switch
    {
        ZenGardenKind.Greenhouse => 32,
        ZenGardenKind.Mushroom or ZenGardenKind.Aquarium => 8,
        ZenGardenKind.Wheelbarrow => 1,
        ZenGardenKind.WisdomTree => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(garden))
    };

    /// <summary>
    /// 解码后的强持久化模型必须映射真实篮子和花盆索引，避免被加载后产生越界或重复占位。
    /// </summary>
    public void Validate()
    {
        // Rejects missing collections, unknown upgrades, negative stocks or tree values, an
        // unknown current garden, the wheelbarrow as the current garden and non-finite snail
        // coordinates.
        if (Plants is null || Upgrades is null || Upgrades.Any(upgrade => !Enum.IsDefined(upgrade)) || TreeFood < 0 || TreeHeight < 0 || Fertilizer < 0 || Spray < 0 || Chocolate < 0 || !Enum.IsDefined(CurrentGarden) || CurrentGarden == ZenGardenKind.Wheelbarrow || !float.IsFinite(SnailX) || !float.IsFinite(SnailY))
        {
            throw new InvalidOperationException("花园存档数据无效。");
        }
        // Both sets catch duplicates in one pass: Add returns false on a repeated id or on a
        // second plant in the same garden slot.
        HashSet<string> ids = new();
        HashSet<(ZenGardenKind Garden, int Slot)> locations = new();
        foreach (ZenGardenPlant plant in Plants)
        {
            // Short-circuiting means Capacity is reached only after IsDefined(plant.Garden)
            // passes; the ranges match Add (WaterTarget 3 to 5) and growth (Age 0 to 3), and
            // Waterings may not exceed the target.
            if (plant is null || string.IsNullOrWhiteSpace(plant.Id) || string.IsNullOrWhiteSpace(plant.Packet)
                || !Enum.IsDefined(plant.Garden) || !Enum.IsDefined(plant.Habitat) || plant.Slot < 0 || plant.Slot >= Capacity(plant.Garden)
                || plant.Age is < 0 or > 3 || plant.WaterTarget is < 3 or > 5 || plant.Waterings is < 0 || plant.Waterings > plant.WaterTarget
                || !ids.Add(plant.Id) || !locations.Add((plant.Garden, plant.Slot)))
            {
                throw new InvalidOperationException("花园盆栽数据无效或位置重复。");
            }
        }
    }

    /// <summary>
    /// Greenhouse needs no upgrade, and each other browsable garden needs its own upgrade; anything
    /// else, including the wheelbarrow, counts as locked.
    /// </summary>
    public bool IsGardenUnlocked(ZenGardenKind garden) => garden switch
    {
        ZenGardenKind.Greenhouse => true,
        ZenGardenKind.Mushroom => Upgrades.Contains(ZenGardenUpgrade.Mushroom),
        ZenGardenKind.Aquarium => Upgrades.Contains(ZenGardenUpgrade.Aquarium),
        ZenGardenKind.WisdomTree => Upgrades.Contains(ZenGardenUpgrade.TreeOfWisdom),
        _ => false
    };

    /// <summary>
    /// Null marks tools with no consumable count, such as water, music or move.
    /// </summary>
    public int? ToolStock(ZenGardenTool tool) => tool switch
    {
        ZenGardenTool.Fertilizer => Fertilizer,
        ZenGardenTool.Spray => Spray,
        ZenGardenTool.Chocolate => Chocolate,
        ZenGardenTool.TreeFood => TreeFood,
        _ => null
    };

    /// <summary>
    /// Gates tools by garden and upgrades only, not by stock; the seed is always allowed.
    /// </summary>
    public bool CanUseTool(ZenGardenTool tool)
    {
        if (tool == ZenGardenTool.Seed)
        {
            return true;
        }
        // In the tree garden only tree food works, and tree food works nowhere else; it also needs
        // the tree upgrade.
        if (CurrentGarden == ZenGardenKind.WisdomTree || tool == ZenGardenTool.TreeFood)
        {
            return tool == ZenGardenTool.TreeFood && CurrentGarden == ZenGardenKind.WisdomTree && IsGardenUnlocked(CurrentGarden);
        }
        return tool switch
        {
            ZenGardenTool.Music => Upgrades.Contains(ZenGardenUpgrade.Music),
            ZenGardenTool.Move => Upgrades.Contains(ZenGardenUpgrade.Move),
            ZenGardenTool.Wheelbarrow => Upgrades.Contains(ZenGardenUpgrade.Wheelbarrow),
            _ => true
        };
    }

    /// <summary>
    /// 打开花园时清空掉落，并为每株植物重新安排下一次产币时间。
    /// </summary>
    public void Resume(long now)
    {
        // Observe first so the rescheduled coin times build on the monotonic clock.
        now = Observe(now);
        Drops.Clear();
        foreach (ZenGardenPlant plant in Plants)
        {
            // Each plant gets a fresh interval from now, so coin times that fell due while the
            // garden was closed are replaced. The shortest interval is 9 seconds (1800 / 200 with
            // chocolate), so the Advance below drops nothing from these plants at once.
            plant.NextCoinAt = now + CoinInterval(plant, now);
        }
        Advance(now);
    }

    /// <summary>
    /// 本机时钟若被玩家向后调整，使用已观察到的最新单调上限，避免刚产出的延时再次视为到期。
    /// </summary>
    public long Observe(long now)
    {
        // LastObservedTime only grows: with 1000 stored and now = 900, 1000 is kept and returned.
        LastObservedTime = Math.Max(LastObservedTime, now);
        return LastObservedTime;
    }

    public ZenGardenNeed Need(ZenGardenPlant plant, long now)
    {
        // Uses the clamped time without storing it, so queries such as CanCare leave state
        // untouched.
        now = Math.Max(now, LastObservedTime);
        // Checks run in priority order: a happy adult wants nothing, a misplaced plant reports
        // Environment before any rest timer counts, and a resting plant wants nothing.
        if (IsHappy(plant, now))
        {
            return ZenGardenNeed.None;
        }
        if (!IsSuitable(plant))
        {
            return ZenGardenNeed.Environment;
        }
        if (now < plant.NextCareAt)
        {
            return ZenGardenNeed.None;
        }
        // Grown aquatic plants never need water. While their daily refresh is pending they report
        // nothing until Advance runs RefreshDailyNeeds.
        if (plant.IsAquatic && plant.Age > 0)
        {
            if (NeedsDailyRefresh(plant, now))
            {
                return ZenGardenNeed.None;
            }
            return plant.Age >= 3
                ? plant.WantsMusic ? ZenGardenNeed.Music : ZenGardenNeed.Spray
                : ZenGardenNeed.Fertilizer;
        }
        // For land adults a new local day means water again, even when Waterings still holds the
        // previous day's count; Care zeroes that count on the first watering.
        if (NeedsDailyRefresh(plant, now))
        {
            return ZenGardenNeed.Water;
        }
        // Only after WaterTarget waterings (3 to 5) does the plant ask for fertilizer or, as an
        // adult, music or spray.
        if (plant.Waterings < plant.WaterTarget)
        {
            return ZenGardenNeed.Water;
        }
        return plant.Age >= 3 ? plant.WantsMusic ? ZenGardenNeed.Music : ZenGardenNeed.Spray : ZenGardenNeed.Fertilizer;
    }

    /// <summary>
    /// Only adults can be happy, happiness ends at HappyUntil (exclusive), and a plant in the
    /// wheelbarrow is never happy.
    /// </summary>
    public static bool IsHappy(ZenGardenPlant plant, long now) =>
        plant.Age == 3 && plant.HappyUntil > now && plant.Garden != ZenGardenKind.Wheelbarrow;

    private static bool NeedsDailyRefresh(ZenGardenPlant plant, long now)
    {
        // True for adults when at least an hour has passed since the last watering and the local
        // date has moved on. Watered at 23:30, the check fails at 00:10 (only 40 minutes) and
        // passes at 00:30.
        return plant.Age == 3 && now - plant.LastWateredAt >= 3600
            && DateTimeOffset.FromUnixTimeSeconds(now).LocalDateTime.Date > DateTimeOffset.FromUnixTimeSeconds(plant.LastWateredAt).LocalDateTime.Date;
    }

    /// <summary>
    /// Advance's daily reset; returns whether anything changed.
    /// </summary>
    private static bool RefreshDailyNeeds(ZenGardenPlant plant, long now)
    {
        if (!NeedsDailyRefresh(plant, now))
        {
            return false;
        }
        // Aquatic plants are not watered, so the refresh itself stamps LastWateredAt, which ends
        // the pending state, and rerolls the music-or-spray wish.
        if (plant.IsAquatic)
        {
            plant.LastWateredAt = now;
            plant.WantsMusic = Random.Shared.Next(2) == 0;
            return true;
        }
        // Land plants keep LastWateredAt, so the refresh stays pending and Need keeps asking for
        // water until they are watered. A count already at zero is reported unchanged, so repeated
        // Advance calls stop flagging it.
        if (plant.Waterings == 0)
        {
            return false;
        }
        plant.Waterings = 0;
        return true;
    }

    /// <summary>
    /// Placement rules, checked in order: the wheelbarrow never fits; any seedling fits the
    /// greenhouse; nocturnal plants past seedling do not fit the greenhouse; aquatic plants fit the
    /// aquarium, or the greenhouse once adult; other plants fit anywhere but the aquarium, with
    /// nocturnal ones only in the mushroom garden. For example, a nocturnal land plant of age 1
    /// fits Mushroom but not Greenhouse.
    /// </summary>
    public static bool IsSuitable(ZenGardenPlant plant)
    {
        if (plant.Garden == ZenGardenKind.Wheelbarrow)
        {
            return false;
        }

        if (plant.Age == 0 && plant.Garden == ZenGardenKind.Greenhouse)
        {
            return true;
        }
        if (plant.IsNocturnal && plant.Garden == ZenGardenKind.Greenhouse)
        {
            return false;
        }
        if (plant.IsAquatic)
        {
            return plant.Garden == ZenGardenKind.Aquarium
                || plant.Age == 3 && plant.Garden == ZenGardenKind.Greenhouse;
        }
        return plant.Garden != ZenGardenKind.Aquarium
            && (!plant.IsNocturnal || plant.Garden == ZenGardenKind.Mushroom);
    }

    public ZenGardenPlant Add(string packet, ZenGardenHabitat habitat, ZenGardenKind garden, int slot, long now)
    {
        // Throws for an out-of-range or taken slot; garden unlock and suitability are not checked
        // here.
        if (slot < 0 || slot >= Capacity(garden) || Plants.Any(plant => plant.Garden == garden && plant.Slot == slot))
        {
            throw new InvalidOperationException("这个位置已有植物。");
        }

        // WaterTarget draws 3 to 5, the range Validate accepts. NextCareAt is the observed now, so
        // the new plant can be cared for at once.
        ZenGardenPlant plant = new()
        {
            Packet = packet,
            Habitat = habitat,
            Garden = garden,
            Slot = slot,
            WaterTarget = Random.Shared.Next(3, 6),
            WantsMusic = Random.Shared.Next(2) == 0,
            FacingLeft = Random.Shared.Next(2) == 0,
            NextCareAt = Observe(now)
        };
        Plants.Add(plant);
        return plant;
    }

    public bool Move(ZenGardenPlant plant, ZenGardenKind garden, int slot)
    {
        // Returns false for an unowned plant, an out-of-range slot, a land plant into the
        // aquarium, an aquatic plant into the mushroom garden, or an occupied slot, including the
        // plant's own current slot. Any other placement is allowed and is left to IsSuitable.
        if (!Plants.Contains(plant) || slot < 0 || slot >= Capacity(garden)
            || garden == ZenGardenKind.Aquarium && !plant.IsAquatic
            || garden == ZenGardenKind.Mushroom && plant.IsAquatic
            || Plants.Any(other => other.Garden == garden && other.Slot == slot))
        {
            return false;
        }
        plant.Garden = garden;
        plant.Slot = slot;
        return true;
    }

    public bool CanCare(ZenGardenPlant plant, ZenGardenTool tool, long now)
    {
        if (!Plants.Contains(plant))
        {
            return false;
        }
        // Chocolate skips need and suitability: it needs stock, a happy adult and no boost still
        // running.
        if (tool == ZenGardenTool.Chocolate)
        {
            return Chocolate > 0 && IsHappy(plant, now) && plant.ChocolateUntil <= now;
        }
        if (!IsSuitable(plant))
        {
            return false;
        }
        // Other tools must match the current need exactly, and fertilizer and spray also need
        // stock.
        ZenGardenNeed need = Need(plant, now);
        return (tool, need) switch
        {
            (ZenGardenTool.Water, ZenGardenNeed.Water) => true,
            (ZenGardenTool.Fertilizer, ZenGardenNeed.Fertilizer) => Fertilizer > 0,
            (ZenGardenTool.Spray, ZenGardenNeed.Spray) => Spray > 0,
            (ZenGardenTool.Music, ZenGardenNeed.Music) => true,
            _ => false
        };
    }

    public bool Care(ZenGardenPlant plant, ZenGardenTool tool, long now, out string message)
    {
        now = Observe(now);
        // Need is computed once on the observed time, before the ownership check, and every branch
        // below reuses it.
        ZenGardenNeed need = Need(plant, now);
        // Default failure message, replaced only for misplaced or resting plants.
        message = "植物现在不需要这个工具。";
        if (!Plants.Contains(plant))
        {
            return false;
        }
        if (tool == ZenGardenTool.Chocolate)
        {
            if (!CanCare(plant, tool, now))
            {
                message = "巧克力只能喂给快乐且尚未加速的成年植物。";
                return false;
            }
            Chocolate--;
            // The boost lasts 300 seconds. Pulling NextCoinAt to now + 1 lets the next Advance, at
            // least a second later, drop a coin and reschedule at the halved interval.
            plant.ChocolateUntil = now + 300;
            plant.NextCoinAt = now + 1;
            message = "巧克力生效，产币速度提高五分钟。";
            return true;
        }
        if (tool == ZenGardenTool.Water && need == ZenGardenNeed.Water)
        {
            // Need reports Water for a pending daily refresh even when the count is full, so the
            // count restarts at zero here.
            if (NeedsDailyRefresh(plant, now))
            {
                plant.Waterings = 0;
            }
            // The first watering of an adult's day rerolls its music-or-spray wish.
            if (plant.Age == 3 && plant.Waterings == 0)
            {
                plant.WantsMusic = Random.Shared.Next(2) == 0;
            }
            plant.Waterings++;
            plant.LastWateredAt = now;
            // Rest is 8 to 16 seconds between waterings, and each watering drops a 10-coin.
            plant.NextCareAt = now + Random.Shared.Next(8, 17);
            Drop(plant, 10, now);
            message = $"浇水完成（{plant.Waterings}/{plant.WaterTarget}），稍等片刻再继续照料。";
            return true;
        }
        if (tool == ZenGardenTool.Fertilizer && need == ZenGardenNeed.Fertilizer)
        {
            if (Fertilizer <= 0)
            {
                message = "肥料用完了，请到花园商店补充。";
                return false;
            }
            Fertilizer--;
            // Growth resets the watering count and imposes an hour of rest.
            plant.Age++;
            plant.Waterings = 0;
            plant.NextCareAt = now + 3600;
            // Reaching adulthood gives two 1000-coins (one for PlantMarigold); younger growth
            // gives Age coins of 50, so reaching age 2 gives two 50s.
            int drops = plant.Age == 3 ? plant.Packet == "PlantMarigold" ? 1 : 2 : plant.Age;
            for (int step = 0; step < drops; step++)
            {
                // The offset (step*2 - drops + 1)*27 centres the coins: two land at -27 and 27,
                // three at -54, 0 and 54.
                Drop(plant, plant.Age == 3 ? 1000 : 50, now, (step * 2 - drops + 1) * 27);
            }
            message = plant.Age == 3 ? "植物已经成年！一小时后继续照料，满足需求即可持续产币。" : "植物长大了！休息一小时后可继续照料。";
            return true;
        }
        if (tool == ZenGardenTool.Spray && need == ZenGardenNeed.Spray || tool == ZenGardenTool.Music && need == ZenGardenNeed.Music)
        {
            if (tool == ZenGardenTool.Spray && Spray <= 0)
            {
                message = "除虫剂用完了，请到花园商店补充。";
                return false;
            }
            if (tool == ZenGardenTool.Spray)
            {
                Spray--;
            }
            // Restarting HappySince sets ProductionDecay back to zero; HappyDeadline keeps the
            // plant happy until local midnight, but for at least an hour.
            plant.HappySince = now;
            plant.HappyUntil = HappyDeadline(now);
            // With waterings cleared, the plant needs its full watering target again once
            // happiness ends.
            plant.Waterings = 0;
            plant.NextCoinAt = now + CoinInterval(plant, now);
            // Ground plants drop one 50-coin and others three, spread the same way as fertilizer
            // coins.
            int count = plant.Habitat == ZenGardenHabitat.Ground ? 1 : 3;
            for (int step = 0; step < count; step++)
            {
                Drop(plant, 50, now, (step * 2 - count + 1) * 27);
            }
            message = "植物很开心！今天会在花园中持续产出金币。";
            return true;
        }
        if (need == ZenGardenNeed.Environment)
        {
            message = plant.IsAquatic ? "请用搬运工具将它移到水族馆。" : "请用搬运工具将它移到合适的陆地或夜间花园。";
        }
        else if (plant.NextCareAt > now)
        {
            // Rest is shown in whole minutes rounded up, so 90 seconds shows as 2.
            message = $"植物正在休息，还需 {Math.Ceiling((plant.NextCareAt - now) / 60d)} 分钟。";
        }
        return false;
    }

    /// <returns>前后产出结果是否不同，供调用方立即提交花园而非等待周期写盘。</returns>
    public bool Advance(long now)
    {
        // Observe first, so every rule below uses the same monotonic time.
        now = Observe(now);
        bool changed = false;
        // Coins last 60 seconds; removing expired coins does not count as a change.
        Drops.RemoveAll(coin => coin.ExpiresAt <= now);
        foreach (ZenGardenPlant plant in Plants)
        {
            // HappyUntil of zero means not happy; a deadline that has passed is cleared and
            // reported.
            if (plant.HappyUntil > 0 && now >= plant.HappyUntil)
            {
                plant.HappyUntil = 0;
                changed = true;
            }
            changed |= RefreshDailyNeeds(plant, now);
            // Only plants in the garden on view produce, and only when due; the others keep their
            // NextCoinAt.
            if (plant.Garden == CurrentGarden && IsHappy(plant, now) && plant.NextCoinAt <= now)
            {
                double decay = ProductionDecay(plant, now);
                // A 50-coin replaces the 10-coin when Random(1000) + decay*80 is below 100: a 10%
                // chance at decay 0 and 2% at full decay.
                bool forest = Random.Shared.Next(1000) + (int)(decay * 80d) < 100;
                Drop(plant, forest ? 50 : 10, now);
                plant.NextCoinAt = now + CoinInterval(plant, now);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Base is 1800 to 3000 seconds, with the upper bound stretched by up to 12000 as decay grows.
    /// It is divided by 100, or by 200 during chocolate, and rounded up. Base 2400 gives 24 s, or
    /// 12 s with chocolate; at full decay the range reaches 150 s.
    /// </summary>
    private static int CoinInterval(ZenGardenPlant plant, long now)
    {
        int baseSeconds = Random.Shared.Next(1800, 3001 + (int)(ProductionDecay(plant, now) * 12000d));
        return (int)Math.Ceiling(baseSeconds / (plant.ChocolateUntil > now ? 200d : 100d));
    }

    /// <summary>
    /// Zero during chocolate. Otherwise zero for the first 5 minutes of happiness, rising linearly
    /// to 1 at 30 minutes: 17.5 minutes gives (17.5 - 5) / 25 = 0.5.
    /// </summary>
    private static double ProductionDecay(ZenGardenPlant plant, long now) =>
        plant.ChocolateUntil > now ? 0d : Math.Clamp(((now - plant.HappySince) / 60d - 5d) / 25d, 0d, 1d);

    /// <summary>
    /// At 10:00 this returns the next local midnight; at 23:30 it returns 00:30, because the
    /// one-hour floor wins.
    /// </summary>
    public static long HappyDeadline(long now)
    {
        // 快乐延续至本机当前自然日 23:59:59；将次日 00:00:00 作为下一秒起算的排他截止点。
        DateTime endOfDay = DateTimeOffset.FromUnixTimeSeconds(now).LocalDateTime.Date.AddDays(1);
        return Math.Max(now + 3600, new DateTimeOffset(endOfDay).ToUnixTimeSeconds());
    }

    /// <summary>
    /// Accepts only coin values 10, 50 and 1000 and throws on any other. The coin records the
    /// plant's garden and slot at drop time and lasts 60 seconds. It gets a random X offset from
    /// -25 to 25 unless one is given, and a Y offset from 0 to 16.
    /// </summary>
    public ZenGardenCoin Drop(ZenGardenPlant plant, int value, long now, int? offsetX = null)
    {
        if (value is not (10 or 50 or 1000))
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        ZenGardenCoin coin = new()
        {
            PlantId = plant.Id,
            Garden = plant.Garden,
            Slot = plant.Slot,
            Value = value,
            CreatedAt = now,
            ExpiresAt = now + 60,
            OffsetX = offsetX ?? Random.Shared.Next(-25, 26),
            OffsetY = Random.Shared.Next(0, 17)
        };
        Drops.Add(coin);
        return coin;
    }

    /// <summary>
    /// Takes only coins in the current garden that are unexpired by the monotonic clock, and
    /// returns 0 otherwise; LastObservedTime is not advanced.
    /// </summary>
    public int Collect(string id, long now)
    {
        ZenGardenCoin? coin = Drops.FirstOrDefault(entry => entry.Id == id
            && entry.Garden == CurrentGarden
            && entry.ExpiresAt > Math.Max(now, LastObservedTime));
        if (coin is null)
        {
            return 0;
        }
        Drops.Remove(coin);
        return coin.Value;
    }

    /// <summary>
    /// Price rises with age; PlantMarigold tops out at 3000, while other adults fetch 8000 on
    /// ground habitat and 10000 otherwise.
    /// </summary>
    public static int SellPrice(ZenGardenPlant plant) => plant.Packet == "PlantMarigold"
        ? plant.Age switch { 0 => 1500, 1 => 2000, 2 => 2500, _ => 3000 }
        : plant.Age switch { 0 => 1500, 1 => 3000, 2 => 5000, _ => plant.Habitat == ZenGardenHabitat.Ground ? 8000 : 10000 };

    /// <summary>
    /// Built through Apply, so every plant reaches the empty target as a ZenGardenPlant.Copy of the
    /// source plant.
    /// </summary>
    internal ZenGardenState Copy()
    {
        ZenGardenState state = new();
        state.Apply(this);
        return state;
    }

    /// <summary>
    /// 吸收另一份花园快照，复用已有对象而非替换引用。
    /// </summary>
    internal void Apply(ZenGardenState source)
    {
        Fertilizer = source.Fertilizer;
        Spray = source.Spray;
        Chocolate = source.Chocolate;
        HasSnail = source.HasSnail;
        TreeFood = source.TreeFood;
        TreeHeight = source.TreeHeight;
        SnailAwakeUntil = source.SnailAwakeUntil;
        SnailChocolateUntil = source.SnailChocolateUntil;
        SnailX = source.SnailX;
        SnailY = source.SnailY;
        CurrentGarden = source.CurrentGarden;
        LastObservedTime = source.LastObservedTime;
        // The upgrade set is refilled only when its contents differ, and the same set instance is
        // kept.
        if (!Upgrades.SetEquals(source.Upgrades))
        {
            Upgrades.Clear();
            Upgrades.UnionWith(source.Upgrades);
        }
        // Puts Plants into source order by Id while reusing existing plant objects. With current
        // [A,B,C] and source [B,C], B moves from 1 to 0 ([B,A,C]), then C moves to 1 ([B,C,A]),
        // and the trailing A is removed.
        for (int index = 0; index < source.Plants.Count; index++)
        {
            ZenGardenPlant candidate = source.Plants[index];
            if (index < Plants.Count && Plants[index].Id == candidate.Id)
            {
                Plants[index].Apply(candidate);
                continue;
            }
            // The search starts at index, skipping entries already placed; ids not found here
            // arrive as copies of the source plant.
            int matchedIndex = Plants.FindIndex(index, plant => plant.Id == candidate.Id);
            ZenGardenPlant plant = matchedIndex >= 0 ? Plants[matchedIndex] : candidate.Copy();
            if (matchedIndex >= 0)
            {
                Plants.RemoveAt(matchedIndex);
                plant.Apply(candidate);
            }
            Plants.Insert(index, plant);
        }
        // Anything beyond the source's count went unmatched and is dropped.
        if (Plants.Count > source.Plants.Count)
        {
            Plants.RemoveRange(source.Plants.Count, Plants.Count - source.Plants.Count);
        }
        // Drops are compared using the coin type's equality and replaced as a whole only when they
        // differ.
        if (!Drops.SequenceEqual(source.Drops))
        {
            Drops.Clear();
            Drops.AddRange(source.Drops);
        }
    }
}
