/*
 * Describes one packet-create event: spawning a placeable card either by a fixed card name or by a
 * random pick from a card bank. Init reads a flat dictionary of capitalized keys into the exported
 * fields, and Export writes the same keys back under an EventName/Value wrapper.
 * CreatePacketConfig turns the fields into a config, and Spawn checks that the game can spawn
 * before placing the card. Alive time is normalized on read, on export and again on spawn, so
 * out-of-range values set directly on the field are still corrected.
 */
using System;
using Godot;
using Godot.Collections;

/// <summary>
/// 生成一张可放置卡牌。
/// </summary>
[GlobalClass]
public partial class TowerDefensePacketCreateEventData : Resource
{
    public const string EventName = "PacketCreate";

    /// <summary>使用卡池生成卡牌。</summary>
    [Export] public bool usePacketBank = false;
    /// <summary>卡片名称。</summary>
    [Export] public string packetName = "";
    /// <summary>卡池名称。</summary>
    [Export] public string packetBankName = "GeneralPlant";
    /// <summary>卡池分类。</summary>
    [Export] public string categoryName = "";
    /// <summary>存在秒数。</summary>
    [Export] public double aliveTime = 15.0d;
    /// <summary>放置消耗阳光。</summary>
    [Export] public bool useCost = false;
    /// <summary>属性覆盖，只应用到生成出的卡牌配置。</summary>
    [Export] public TowerDefensePacketOverride packetOverride;

    /// <summary>从事件数据写入运行时字段。</summary>
    /// <param name="value">事件数据。</param>
    public void Init(Godot.Collections.Dictionary value)
    {
        // A null dictionary is treated as empty, so every field falls back to the default given
        // below.
        value ??= new Godot.Collections.Dictionary();
        usePacketBank = value.GetValueOrDefault("UsePacketBank", false).AsBool();
        packetName = value.GetValueOrDefault("PacketName", "").AsString();
        packetBankName = value.GetValueOrDefault("PacketBankName", "GeneralPlant").AsString();
        categoryName = value.GetValueOrDefault("CategoryName", "").AsString();
        // For example, 0 becomes 0.1, NaN or infinity becomes 15, and 20 stays 20.
        aliveTime = NormalizeAliveTime(value.GetValueOrDefault("AliveTime", 15.0d).AsDouble());
        useCost = value.GetValueOrDefault("UseCost", false).AsBool();
        // Cleared first so an override from earlier data does not survive when the new data has
        // none.
        packetOverride = null;

        Godot.Collections.Dictionary packetOverrideValue = value.GetValueOrDefault("Override", new Godot.Collections.Dictionary()).AsGodotDictionary();
        // A missing or empty "Override" dictionary leaves packetOverride null, so Export will omit
        // the "Override" key.
        if (packetOverrideValue.Count > 0)
        {
            packetOverride = new TowerDefensePacketOverride();
            packetOverride.Init(packetOverrideValue);
        }
    }

    /// <summary>把当前运行时字段导出为事件数据。</summary>
    /// <returns>事件数据。</returns>
    public Godot.Collections.Dictionary Export()
    {
        Godot.Collections.Dictionary value = new Godot.Collections.Dictionary {
            { "PacketName", packetName },
            { "PacketBankName", packetBankName },
            { "CategoryName", categoryName },
            { "UsePacketBank", usePacketBank },
            { "AliveTime", NormalizeAliveTime(aliveTime) },
            { "UseCost", useCost },
        };
        if (GodotObject.IsInstanceValid(packetOverride))
        {
            value["Override"] = packetOverride.Export();
        }
        // Init expects the inner Value dictionary, not this outer wrapper.
        return new Godot.Collections.Dictionary {
            { "EventName", EventName },
            { "Value", value },
        };
    }

    /// <summary>创建一份一次性的卡牌配置副本。</summary>
    /// <returns>生成出的卡牌配置；没有可用卡牌时返回空。</returns>
    public TowerDefensePacketConfig CreatePacketConfig()
    {
        string name = packetName;
        if (usePacketBank)
        {
            TowerDefensePacketBankData bank = TowerDefenseManager.GetPacketBankData(packetBankName);
            if (!GodotObject.IsInstanceValid(bank))
            {
                return null;
            }

            // An empty category draws from the bank's whole packet list; otherwise only the named
            // category is used.
            Godot.Collections.Array list = string.IsNullOrEmpty(categoryName) ? bank.GetPacketList() : bank.GetCategory(categoryName);
            if (list.Count == 0)
            {
                return null;
            }
            // The random value is reduced modulo the list size. For example, with three entries
            // and a random value of 10, index 1 is chosen.
            name = list[(int)(GD.Randi() % list.Count)].AsString();
        }

        // Also catches the case where the bank is not used and packetName is empty, so both paths
        // return null instead of looking up a blank name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        TowerDefensePacketConfig config = TowerDefenseManager.GetPacketConfig(name);
        if (!GodotObject.IsInstanceValid(config))
        {
            return null;
        }

        // The override below is set on the object from CreateSpawnRuntimeCopy, not on the one
        // returned by GetPacketConfig.
        config = config.CreateSpawnRuntimeCopy();
        if (!GodotObject.IsInstanceValid(config))
        {
            return null;
        }

        if (GodotObject.IsInstanceValid(packetOverride))
        {
            // A deep duplicate gives each spawned config its own override, so later edits to
            // packetOverride do not reach configs that were already created.
            config._override = packetOverride.Duplicate(true) as TowerDefensePacketOverride;
        }
        return config;
    }

    /// <summary>生成一张卡牌。</summary>
    /// <param name="sourcePosition">生成来源位置。</param>
    /// <returns>生成出的卡牌。</returns>
    public TowerDefenseInGamePacketShow Spawn(Godot.Vector2? sourcePosition = null)
    {
        TowerDefenseManager manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager) || !GodotObject.IsInstanceValid(manager.GetMapCurrentMap()))
        {
            return null;
        }
        // In multiplayer only the host spawns cards; clients get null.
        if (Global.Instance.isMultiplayerMode && !MultiPlayerManager.Instance.isHost)
        {
            return null;
        }

        TowerDefensePacketConfig config = CreatePacketConfig();
        if (!GodotObject.IsInstanceValid(config))
        {
            return null;
        }

        Godot.Vector2 begin = manager.GetMapGridBeginPos();
        // Without a source position, the card lands at a random point between the grid's start and
        // the ground's right and bottom edges.
        Godot.Vector2 pos = sourcePosition ?? new Godot.Vector2(
            (float)GD.RandRange(begin.X, manager.GetMapGroundRight()),
            (float)GD.RandRange(begin.Y, manager.GetMapGroundDown()));
        return manager.SpawnPacket(config, pos, NormalizeAliveTime(aliveTime), false, useCost);
    }
    /// <summary>把运行属性显示面板填充为 Godot 字典。</summary>
    /// <returns>属性显示数据。</returns>
    public Godot.Collections.Dictionary GetProperty()
    {
        return new Godot.Collections.Dictionary
        {
            { "生成可放置卡牌", new Godot.Collections.Dictionary
                {
                    { "使用卡池", Property("Bool", nameof(usePacketBank), false) },
                    { "卡片名称", Property("String", nameof(packetName), "") },
                    { "卡池名称", Property("String", nameof(packetBankName), "GeneralPlant") },
                    { "卡池分类", Property("String", nameof(categoryName), "") },
                    { "存在秒数", Property("Float", nameof(aliveTime), 15.0d) },
                    { "放置消耗阳光", Property("Bool", nameof(useCost), false) },
                }
            }
        };
    }
    /// <summary>
    /// "Rest" carries the reset value, which matches the default Init uses for the same field.
    /// </summary>
    private Godot.Collections.Dictionary Property(string type, string name, Godot.Variant reset)
    {
        return new Godot.Collections.Dictionary { { "Object", this }, { "Type", type }, { "Property", name }, { "Rest", reset } };
    }
    private static double NormalizeAliveTime(double value)
    {
        return !double.IsFinite(value) ? 15.0d : Math.Max(0.1d, value);
    }
}
