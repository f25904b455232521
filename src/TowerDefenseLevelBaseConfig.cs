using Godot;
using Godot.Collections;

/// <summary>
/// A level. Its layout (process, features) sits in the JSON data; Init reads it and Export writes
/// the config's own state back in that shape.
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelBaseConfig : Resource
{
    [Export] public string name = "";
    [Export] public Json data;
    // The TowerDefenseBattleProcess subclass that runs the level; empty for the default one.
    [Export] public StringName processName;
    // Cleared when the level editor's stage changes the level in a way a save cannot hold.
    public bool canExport = true;

    protected Dictionary Data =>
        GodotObject.IsInstanceValid(data) && data.Data.VariantType == Variant.Type.Dictionary
            ? data.Data.AsGodotDictionary()
            : new Dictionary();

    public virtual void Init()
    {
        var process = Data.GetValueOrDefault("Process", new Dictionary()).AsGodotDictionary();
        if (process.ContainsKey("Name"))
            processName = process["Name"].AsString();
    }

    public virtual Dictionary Export() => new()
    {
        ["Process"] = new Dictionary { ["Name"] = processName?.ToString() ?? "" },
    };
}
