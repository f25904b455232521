/*
 * Defines a level event that adds a named card packet through the TowerDefenseManager singleton
 * when executed. Init fills the name, a deep-copied value array and an optional override from a
 * dictionary. Export writes the same keys back, nested under a Value entry tagged AddPacket.
 * GetProperty adds an editor entry bound to packetName.
 */
using System.Collections.Generic;
using Godot;

[GlobalClass]
public partial class TowerDefenseLevelEventAddPacket : TowerDefenseLevelEventBase
{
    //继承TowerDefenseLevelEventBase类
    //添加卡片类型
    
    [Export] public string packetName = "";
    [Export] public Godot.Collections.Array value = new();
    [Export] public TowerDefensePacketOverride packetOverride;

    public override string _GetName() => "LEVLE_EVENT_ADD_PACKET";

    public override void Execute()
    {
        // Blank or whitespace-only names skip the call, so a freshly constructed event does
        // nothing.
        if (string.IsNullOrWhiteSpace(packetName)) return;
        // When the manager singleton is missing or freed, execution is a no-op.
        if (!IsInstanceValid(TowerDefenseManager.Instance)) return;
        TowerDefenseManager.Instance.AddPacket(packetName, packetOverride);
    }

    public override void Init(Godot.Collections.Dictionary valueDictionary
    )
    {
        // A null dictionary is treated as empty, so every field below falls back to its default.
        valueDictionary ??= new Godot.Collections.Dictionary();
        packetName = valueDictionary.GetValueOrDefault("PacketName", "").AsString();
        // The deep copy keeps later edits to this array apart from the source dictionary's array.
        value = valueDictionary.GetValueOrDefault("PacketValue", new Godot.Collections.Array()).AsGodotArray().Duplicate(true);
        // Reset first so a repeated Init doesn't keep an override from an earlier call.
        packetOverride = null;

        Godot.Collections.Dictionary overrideData = valueDictionary.GetValueOrDefault("Override", new Godot.Collections.Dictionary()).AsGodotDictionary();
        // A missing or empty Override entry leaves packetOverride null, and Execute passes that
        // null to AddPacket.
        if (overrideData.Count > 0)
        {
            packetOverride = new TowerDefensePacketOverride();
            packetOverride.Init(overrideData);
        }
    }

    public override Godot.Collections.Dictionary Export()
    {
        Godot.Collections.Dictionary data = new()
        {
            { "PacketName", packetName },
            { "PacketValue", value?.Duplicate(true) ?? new Godot.Collections.Array() }
        };

        if (IsInstanceValid(packetOverride))
        {
            data["Override"] = packetOverride.Export();
        }

        return new Godot.Collections.Dictionary()
        {
            { "EventName", "AddPacket" },
            { "Value", data }
        };
    }

    public override Godot.Collections.Dictionary GetProperty()
    {
        Godot.Collections.Dictionary properties = base.GetProperty();
        // Each editor entry holds the owning object, the value type, the property name to bind and
        // a Rest value, here empty.
        properties["添加卡片"] = new Godot.Collections.Dictionary()
            {
                {
                    "卡片名称", new Godot.Collections.Dictionary()
                    {
                        { "Object", this },
                        { "Type", "String" },
                        { "Property", "packetName" },
                        { "Rest", "" }
                    }
                }
            };
        return properties;
    }
}
