/*
 * A level event that spawns zombies over a grid range, with its settings loaded from a dictionary,
 * written back to one, and listed for an editor. Init reads the keys ZombieNames, ZombieNum,
 * Delay, Override, SpawnPos and SpawnType. Export writes the same keys under "Value", tagged with
 * EventName "GridSpawnZombie". Execute passes every field to the wave feature's GridSpawnZombie.
 * GetProperty lists four of the fields by property name so an editor can edit them on this object.
 */
using Godot;
using Godot.Collections;

[GlobalClass]
public partial class TowerDefenseLevelEventGridSpawnZombie : TowerDefenseLevelEventBase
{
    [Export] public Array zombieNames = ["ZombieNormal", "ZombieNormalCone", "ZombieNormalBucket"];
    [Export] public int zombieNum = 5;
    [Export] public Vector2 delay = new Vector2(-1, -1);
    public TowerDefenseCharacterOverride overrideVal;
    /// <summary>
    /// The @ prefix is needed because override is a C# keyword; the getter and setter read and
    /// write overrideVal directly.
    /// </summary>
    [Export] public TowerDefenseCharacterOverride @override
    {
        get { return overrideVal; }
        set { overrideVal = value; }
    }
    [Export] public Vector4I spawnPos = new Vector4I(3, 1, 9, 5);
    [Export] public string spawnType = "Default";

    /// <summary>
    /// Only the name "overrideVal" is handled here, with the value cast to the override type;
    /// returning false for every other name leaves those properties to Godot's normal handling.
    /// </summary>
    public override bool _Set(StringName property, Variant value)
    {
        if (property.ToString() == "overrideVal")
        {
            this.overrideVal = value.As<TowerDefenseCharacterOverride>();
            return true;
        }
        else
        {
            return false;
        }
    }

    public override string _GetName()
    {
        return "LEVLE_EVENT_GRID_SPAWN_ZOMBIE";
    }

    public override void Execute()
    {
        // In multiplayer only the host spawns; outside multiplayer the spawn always runs.
        if (Global.IsMultiplayerMode)
        {
            if (!MultiPlayerManager.IsHost) return;
        }

        TowerDefenseBattleFeatureWave.Instance.GridSpawnZombie(this.zombieNames, this.zombieNum, this.delay, this.overrideVal, this.spawnPos, this.spawnType);
    }

    public override void Init(Dictionary valueDictionary)
    {
        // These fallbacks differ from the field initializers: a missing ZombieNames gives an empty
        // array and a missing ZombieNum gives 1.
        this.zombieNames = valueDictionary.GetValueOrDefault("ZombieNames", new Array()).AsGodotArray();
        this.zombieNum = valueDictionary.GetValueOrDefault("ZombieNum", 1).AsInt32();
        // A two-element array [a, b] gives (a, b), a one-element array [0.5] gives (0.5, 0.5), and
        // a float f gives (f, f). Any other count or type keeps the current delay.
        var delayVariant = valueDictionary.GetValueOrDefault("Delay", new Array { -1, -1 });
        if (delayVariant.VariantType == Variant.Type.Array)
        {
            var delayArray = delayVariant.AsGodotArray();
            if (delayArray.Count == 2)
            {
                this.delay = new Vector2((float)delayArray[0].AsDouble(), (float)delayArray[1].AsDouble());
            }
            else if (delayArray.Count == 1)
            {
                this.delay = new Vector2((float)delayArray[0].AsDouble(), (float)delayArray[0].AsDouble());
            }
        }
        if (delayVariant.VariantType == Variant.Type.Float)
        {
            this.delay = Vector2.One * (float)delayVariant.AsDouble();
        }
        // An override is only built when the dictionary is non-empty; otherwise overrideVal keeps
        // whatever it already held.
        var override_ = valueDictionary.GetValueOrDefault("Override", new Dictionary()).AsGodotDictionary();
        if (override_.Count > 0)
        {
            this.overrideVal = new TowerDefenseCharacterOverride();
            this.overrideVal.Init(override_);
        }
        // A missing SpawnPos, or any missing x, y, z or w key, sets that component to -1.
        var spawnPos_ = valueDictionary.GetValueOrDefault("SpawnPos", new Dictionary()).AsGodotDictionary();
        this.spawnPos = new Vector4I(
            spawnPos_.GetValueOrDefault("x", -1).AsInt32(),
            spawnPos_.GetValueOrDefault("y", -1).AsInt32(),
            spawnPos_.GetValueOrDefault("z", -1).AsInt32(),
            spawnPos_.GetValueOrDefault("w", -1).AsInt32()
            );
        this.spawnType = valueDictionary.GetValueOrDefault("SpawnType", "Default").AsString();
    }

    public override Dictionary Export()
    {
        var dictionary = new Dictionary
        {
            ["EventName"] = "GridSpawnZombie",
            ["Value"] = new Dictionary
            {
                ["ZombieNames"] = zombieNames,
                ["ZombieNum"] = zombieNum,
                ["Delay"] = new Array { this.delay.X, this.delay.Y },
                ["SpawnPos"] = new Dictionary
                {
                    ["x"] = this.spawnPos.X,
                    ["y"] = this.spawnPos.Y,
                    ["z"] = this.spawnPos.Z,
                    ["w"] = this.spawnPos.W,
                },
                ["SpawnType"] = this.spawnType
            },
        };
        var valueDictionary = (Dictionary)dictionary["Value"];
        // The Override key is added only when a valid override instance exists, so Init reads its
        // absence as an empty dictionary.
        if (IsInstanceValid(this.overrideVal))
        {
            valueDictionary["Override"] = this.overrideVal.Export();
        }
        return dictionary;
    }

    public override Dictionary GetProperty()
    {
        var dict = base.GetProperty();
        // Each entry binds an editor type to the field named in Property. The Rest values equal
        // the field initializers.
        dict["图格生成僵尸"] = new Dictionary
        {
            ["数量"] = new Dictionary
            {
                ["Object"] = this,
                ["Type"] = "Int",
                ["Property"] = "zombieNum",
                ["Rest"] = 5
            },
            ["延时范围"] = new Dictionary
            {
                ["Object"] = this,
                ["Type"] = "Vector2",
                ["Property"] = "delay",
                ["Rest"] = new Vector2(-1, -1)
            },
            ["范围"] = new Dictionary
            {
                ["Object"] = this,
                ["Type"] = "Vector4I",
                ["Property"] = "spawnPos",
                ["Rest"] = new Vector4I(3, 1, 9, 5)
            },
            ["放置类型"] = new Dictionary
            {
                ["Object"] = this,
                ["Type"] = "String",
                ["Property"] = "spawnType",
                ["Rest"] = "Default"
            },
        };
        return dict;
    }
}
