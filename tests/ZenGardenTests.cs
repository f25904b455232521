/*
 * Tests ZenGardenState's care rules over Unix-second timestamps. These cover watering with rests,
 * fertilizer growth, spray or music happiness until local midnight, chocolate, coin drops and
 * their collection, moves limited by capacity and habitat, sell prices, the daily water reset, and
 * JSON saves through ZenGardenJsonContext checked by Validate. Garden and Adult build a one-plant
 * state at Noon, pinning WaterTarget to 3 and WantsMusic off so each test starts from a known
 * need. Care and Advance append coins to state.Drops, which the tests read back.
 */
using System;
using System.Linq;
using System.Text.Json;
using Xunit;

// The zen garden's saved state through the first commit's own rules (ZenGardenState, ZenGardenPlant):
// pure C#, nothing here constructs a GodotObject.
public class ZenGardenTests
{
    // Local noon keeps the calendar-day rules away from midnight.
    private static long Local(int day, int hour, int minute = 0) =>
        new DateTimeOffset(new DateTime(2026, 3, day, hour, minute, 0, DateTimeKind.Local)).ToUnixTimeSeconds();

    /// <summary>
    /// 10 March at 12:00 local, so the next midnight is Local(11, 0).
    /// </summary>
    private static readonly long Noon = Local(10, 12);

    /// <summary>
    /// The plant goes into slot 0 of the given garden at Noon; Age, WaterTarget and WantsMusic are
    /// then overwritten.
    /// </summary>
    private static (ZenGardenState State, ZenGardenPlant Plant) Garden(ZenGardenHabitat habitat = ZenGardenHabitat.Land,
        int age = 0, ZenGardenKind garden = ZenGardenKind.Greenhouse, string packet = "PlantPeashooter")
    {
        var state = new ZenGardenState { CurrentGarden = garden };
        var plant = state.Add(packet, habitat, garden, 0, Noon);
        plant.Age = age;
        plant.WaterTarget = 3;
        plant.WantsMusic = false;
        return (state, plant);
    }

    /// <summary>An adult that has had its water and waits for spray (or music).</summary>
    private static (ZenGardenState State, ZenGardenPlant Plant) Adult(ZenGardenHabitat habitat = ZenGardenHabitat.Land,
        ZenGardenKind garden = ZenGardenKind.Greenhouse, bool music = false)
    {
        // Age 3 is the top age: SellPrice is checked for ages 0..3 and Validate rejects Age 4.
        var (state, plant) = Garden(habitat, 3, garden);
        // Full waterings at Noon move Need past Water, to Spray or to Music when WantsMusic is
        // set.
        plant.Waterings = plant.WaterTarget;
        plant.LastWateredAt = Noon;
        plant.WantsMusic = music;
        return (state, plant);
    }

    [Fact]
    public void WateringCountsUpToTheTargetWithARestBetween()
    {
        var (state, plant) = Garden();
        long now = Noon;
        // A second Water at the same instant is refused, and the next is allowed exactly at
        // NextCareAt, 8 to 16 seconds later.
        for (int watering = 1; watering <= 3; watering++)
        {
            Assert.Equal(ZenGardenNeed.Water, state.Need(plant, now));
            Assert.True(state.Care(plant, ZenGardenTool.Water, now, out _));
            Assert.Equal(watering, plant.Waterings);
            Assert.InRange(plant.NextCareAt - now, 8, 16);
            Assert.False(state.Care(plant, ZenGardenTool.Water, now, out _));
            now = plant.NextCareAt;
        }
        // After three waterings the need turns to Fertilizer and more water is refused; each
        // watering dropped one coin worth 10.
        Assert.Equal(ZenGardenNeed.Fertilizer, state.Need(plant, now));
        Assert.False(state.Care(plant, ZenGardenTool.Water, now, out _));
        Assert.All(state.Drops, coin => Assert.Equal(10, coin.Value));
        Assert.Equal(3, state.Drops.Count);
    }

    [Fact]
    public void FertilizerAgesThePlantToAdultAndDropsCoins()
    {
        var (state, plant) = Garden();
        long now = Noon;
        int[] dropped = new int[4];
        // Each use resets Waterings to 0 and sets a one-hour rest (3600 s). The coins dropped per
        // new age are 0 at age 1, 50 at 2, 100 at 3 and 2000 on reaching adult.
        for (int age = 1; age <= 3; age++)
        {
            plant.Waterings = plant.WaterTarget;
            int before = state.Drops.Count;
            Assert.True(state.Care(plant, ZenGardenTool.Fertilizer, now, out _));
            Assert.Equal(age, plant.Age);
            Assert.Equal(0, plant.Waterings);
            Assert.Equal(now + 3600, plant.NextCareAt);
            dropped[age] = state.Drops.Skip(before).Sum(coin => coin.Value);
            now = plant.NextCareAt;
        }
        // Three uses leave 6, so a new state starts with 9.
        Assert.Equal(6, state.Fertilizer);
        Assert.Equal(new[] { 0, 50, 100, 2000 }, dropped);
        // Without stock nothing grows.
        var (empty, seedling) = Garden();
        // With no stock, fertilizer is refused and the age stays 0.
        empty.Fertilizer = 0;
        seedling.Waterings = seedling.WaterTarget;
        Assert.False(empty.Care(seedling, ZenGardenTool.Fertilizer, Noon, out _));
        Assert.Equal(0, seedling.Age);
    }

    [Fact]
    public void SprayOrMusicMakesAnAdultHappyUntilTheEndOfTheDay()
    {
        var (state, plant) = Adult();
        Assert.Equal(ZenGardenNeed.Spray, state.Need(plant, Noon));
        // Music is refused while the wish is Spray. Spray takes one from stock, leaving 4, and
        // happiness lasts until the next local midnight.
        Assert.False(state.Care(plant, ZenGardenTool.Music, Noon, out _));
        Assert.True(state.Care(plant, ZenGardenTool.Spray, Noon, out _));
        Assert.Equal(4, state.Spray);
        Assert.Equal(Local(11, 0), plant.HappyUntil);
        Assert.True(ZenGardenState.IsHappy(plant, Noon));
        Assert.Equal(ZenGardenNeed.None, state.Need(plant, Noon));
        // A plain land plant drops one gold coin, any other habitat three.
        Assert.Equal(new[] { 50 }, state.Drops.Select(coin => coin.Value));
        // A nocturnal adult that wants music drops three coins when given it.
        var (night, owl) = Adult(ZenGardenHabitat.Nocturnal, ZenGardenKind.Mushroom, music: true);
        Assert.Equal(ZenGardenNeed.Music, night.Need(owl, Noon));
        Assert.True(night.Care(owl, ZenGardenTool.Music, Noon, out _));
        Assert.Equal(3, night.Drops.Count);
        // Happiness lasts at least an hour, past midnight if need be, and ends there.
        Assert.Equal(Local(11, 0, 30), ZenGardenState.HappyDeadline(Local(10, 23, 30)));
        // Reaching HappyUntil clears it to 0, and Advance returns true.
        Assert.True(state.Advance(plant.HappyUntil));
        Assert.Equal(0, plant.HappyUntil);
        Assert.False(ZenGardenState.IsHappy(plant, Local(11, 0)));
    }

    [Fact]
    public void ChocolateSpeedsUpAHappyPlantOnce()
    {
        var (state, plant) = Adult();
        // Chocolate needs a happy plant. It takes one from stock (3 becomes 2), lasts 300 s, makes
        // a coin due one second later, and is refused again until exactly 300 s have passed.
        Assert.False(state.Care(plant, ZenGardenTool.Chocolate, Noon, out _));
        Assert.True(state.Care(plant, ZenGardenTool.Spray, Noon, out _));
        Assert.True(state.Care(plant, ZenGardenTool.Chocolate, Noon, out _));
        Assert.Equal(2, state.Chocolate);
        Assert.Equal(Noon + 300, plant.ChocolateUntil);
        Assert.Equal(Noon + 1, plant.NextCoinAt);
        Assert.False(state.Care(plant, ZenGardenTool.Chocolate, Noon + 299, out _));
        Assert.True(state.Care(plant, ZenGardenTool.Chocolate, Noon + 300, out _));
    }

    [Fact]
    public void CoinsDropAreCollectedOnceAndExpireAfterAMinute()
    {
        var (state, plant) = Adult();
        Assert.True(state.Care(plant, ZenGardenTool.Spray, Noon, out _));
        state.Drops.Clear();
        // A happy plant in the shown garden produces when its timer is due, then waits 18..30 s.
        plant.NextCoinAt = Noon;
        Assert.True(state.Advance(Noon));
        Assert.Contains(state.Drops.Single().Value, new[] { 10, 50 });
        Assert.InRange(plant.NextCoinAt - Noon, 18, 30);
        // A coin is collected once, up to 59 s after its drop; from 60 s it yields 0. A coin
        // cannot be collected while another garden is shown, Advance 60 s later clears expired
        // drops, and a value of 20 throws.
        var coin = state.Drop(plant, 1000, Noon);
        Assert.Equal(1000, state.Collect(coin.Id, Noon + 59));
        Assert.Equal(0, state.Collect(coin.Id, Noon + 59));
        var late = state.Drop(plant, 50, Noon);
        Assert.Equal(0, state.Collect(late.Id, Noon + 60));
        state.CurrentGarden = ZenGardenKind.Mushroom;
        Assert.Equal(0, state.Collect(state.Drops[0].Id, Noon));
        state.Advance(Noon + 60);
        Assert.Empty(state.Drops);
        Assert.Throws<ArgumentOutOfRangeException>(() => state.Drop(plant, 20, Noon));
    }

    [Fact]
    public void MovesRespectEachGardensCapacityAndHabitat()
    {
        // Capacities come in enum declaration order.
        Assert.Equal(new[] { 32, 8, 8, 1, 0 }, Enum.GetValues<ZenGardenKind>().Select(ZenGardenState.Capacity));
        var state = new ZenGardenState();
        var land = state.Add("PlantPeashooter", ZenGardenHabitat.Land, ZenGardenKind.Greenhouse, 0, Noon);
        var lily = state.Add("PlantLilyPad", ZenGardenHabitat.Aquatic, ZenGardenKind.Greenhouse, 1, Noon);
        // Slot 1 is held by the lily, and slot 32 is past the greenhouse's 32 slots.
        Assert.Throws<InvalidOperationException>(() => state.Add("PlantPeashooter", ZenGardenHabitat.Land, ZenGardenKind.Greenhouse, 1, Noon));
        Assert.Throws<InvalidOperationException>(() => state.Add("PlantPeashooter", ZenGardenHabitat.Land, ZenGardenKind.Greenhouse, 32, Noon));
        // Refused: a land plant to the aquarium, the lily to the mushroom garden, slot 8 of the
        // mushroom garden, and an occupied greenhouse slot.
        Assert.False(state.Move(land, ZenGardenKind.Aquarium, 0));
        Assert.False(state.Move(lily, ZenGardenKind.Mushroom, 0));
        Assert.False(state.Move(land, ZenGardenKind.Mushroom, 8));
        Assert.False(state.Move(land, ZenGardenKind.Greenhouse, 1));
        Assert.True(state.Move(lily, ZenGardenKind.Aquarium, 7));
        Assert.True(state.Move(land, ZenGardenKind.Wheelbarrow, 0));
        var other = state.Add("PlantSunflower", ZenGardenHabitat.Land, ZenGardenKind.Greenhouse, 2, Noon);
        // The wheelbarrow holds one plant, so a second is refused.
        Assert.False(state.Move(other, ZenGardenKind.Wheelbarrow, 0));
        Assert.Equal((ZenGardenKind.Aquarium, 7), (lily.Garden, lily.Slot));
    }

    [Fact]
    public void SellPriceFollowsAgeAndHabitat()
    {
        int Price(ZenGardenHabitat habitat, int age, string packet = "PlantPeashooter") =>
            ZenGardenState.SellPrice(new ZenGardenPlant { Habitat = habitat, Age = age, Packet = packet });
        // Land plants sell for 1500, 3000, 5000 and 8000 by age, and an adult of any other habitat
        // for 10000. Marigold rises only from 1500 to 3000, in steps of 500.
        Assert.Equal(new[] { 1500, 3000, 5000, 8000 }, Enumerable.Range(0, 4).Select(age => Price(ZenGardenHabitat.Land, age)));
        Assert.Equal(10000, Price(ZenGardenHabitat.Nocturnal, 3));
        Assert.Equal(10000, Price(ZenGardenHabitat.Aquatic, 3));
        Assert.Equal(10000, Price(ZenGardenHabitat.NocturnalAquatic, 3));
        Assert.Equal(new[] { 1500, 2000, 2500, 3000 }, Enumerable.Range(0, 4).Select(age => Price(ZenGardenHabitat.Land, age, "PlantMarigold")));
    }

    [Fact]
    public void AdvanceOverADayBoundaryResetsTheWaterAfterAnHour()
    {
        var (state, plant) = Adult();
        // At 00:10 only 40 minutes have passed, so nothing resets; at 00:30 the hour is over and
        // the date is new, so waterings go back to 0.
        plant.LastWateredAt = Local(10, 23, 30);
        // Under an hour since the last watering nothing is reset, even on the new date.
        Assert.False(state.Advance(Local(11, 0, 10)));
        Assert.Equal(3, plant.Waterings);
        Assert.True(state.Advance(Local(11, 0, 30)));
        Assert.Equal(0, plant.Waterings);
        Assert.Equal(ZenGardenNeed.Water, state.Need(plant, Local(11, 0, 30)));
        // An aquatic adult needs no water: the new day rerolls its wish instead.
        var (pond, lily) = Adult(ZenGardenHabitat.Aquatic, ZenGardenKind.Aquarium);
        // Instead of resetting water, the new day stamps LastWateredAt with the advance time.
        Assert.True(pond.Advance(Local(11, 12)));
        Assert.Equal(Local(11, 12), lily.LastWateredAt);
        Assert.Contains(pond.Need(lily, Local(11, 12)), new[] { ZenGardenNeed.Spray, ZenGardenNeed.Music });
    }

    private static ZenGardenState Saved()
    {
        // Every saved field is off its default so the round trip and Validate see real values.
        var state = new ZenGardenState { CurrentGarden = ZenGardenKind.Aquarium, HasSnail = true, TreeHeight = 4, TreeFood = 2 };
        state.Upgrades.UnionWith([ZenGardenUpgrade.Aquarium, ZenGardenUpgrade.TreeOfWisdom]);
        var lily = state.Add("PlantLilyPad", ZenGardenHabitat.Aquatic, ZenGardenKind.Aquarium, 3, Noon);
        lily.Age = 2;
        lily.NextCoinAt = Noon + 20;
        state.Add("PlantPeashooter", ZenGardenHabitat.Land, ZenGardenKind.Greenhouse, 5, Noon);
        state.Drop(lily, 50, Noon);
        return state;
    }

    [Fact]
    public void JsonRoundTripKeepsTheSavedFields()
    {
        var state = Saved();
        string json = JsonSerializer.Serialize(state, ZenGardenJsonContext.Default.ZenGardenState);
        // Enums are saved as numbers.
        Assert.Contains("\"CurrentGarden\":2", json);
        var loaded = JsonSerializer.Deserialize(json, ZenGardenJsonContext.Default.ZenGardenState);
        loaded.Validate();
        // Re-serializing the loaded state gives identical text.
        Assert.Equal(json, JsonSerializer.Serialize(loaded, ZenGardenJsonContext.Default.ZenGardenState));
        Assert.Equal(state.Plants.Select(plant => (plant.Id, plant.Packet, plant.Habitat, plant.Garden, plant.Slot, plant.Age)),
            loaded.Plants.Select(plant => (plant.Id, plant.Packet, plant.Habitat, plant.Garden, plant.Slot, plant.Age)));
        Assert.True(loaded.Upgrades.SetEquals(state.Upgrades));
        // Coins on the ground and coin timers are not saved.
        Assert.Empty(loaded.Drops);
        // NextCoinAt was Noon + 20 before saving.
        Assert.Equal(0, loaded.Plants[0].NextCoinAt);
    }

    [Fact]
    public void ValidateRejectsABrokenSave()
    {
        // A save missing required members fails during deserialization, before Validate runs.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize("{\"Plants\":[]}", ZenGardenJsonContext.Default.ZenGardenState));
        // Each break violates one rule, where Plants[0] is the lily in aquarium slot 3. The breaks
        // are a shared slot, a duplicate Id, slot 8, Age 4, WaterTarget 6, a blank packet, the
        // WisdomTree garden, an unknown habitat, Wheelbarrow as the current garden, an unknown
        // upgrade, negative fertilizer and a NaN snail position.
        Action<ZenGardenState>[] breaks =
        [
            state => (state.Plants[1].Garden, state.Plants[1].Slot) = (ZenGardenKind.Aquarium, 3),
            state => state.Plants[1].Id = state.Plants[0].Id,
            state => state.Plants[0].Slot = 8,
            state => state.Plants[0].Age = 4,
            state => state.Plants[0].WaterTarget = 6,
            state => state.Plants[0].Packet = " ",
            state => state.Plants[0].Garden = ZenGardenKind.WisdomTree,
            state => state.Plants[0].Habitat = (ZenGardenHabitat)9,
            state => state.CurrentGarden = ZenGardenKind.Wheelbarrow,
            state => state.Upgrades.Add((ZenGardenUpgrade)99),
            state => state.Fertilizer = -1,
            state => state.SnailX = float.NaN,
        ];
        Saved().Validate();
        foreach (var broken in breaks)
        {
            // A fresh Saved() per break keeps one break from leaking into the next.
            var state = Saved();
            broken(state);
            Assert.Throws<InvalidOperationException>(state.Validate);
        }
    }
}
