using Godot;
using Godot.Collections;

/// <summary>
/// A level built from features ("Map", "Sun", "Wave" ...), each with its own data dictionary.
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelNewConfig : TowerDefenseLevelBaseConfig
{
    /// <summary>
    /// Feature name -> its data. The dictionaries are those inside data, so edits go into the level.
    /// </summary>
    public Dictionary<string, Dictionary> featureData
    {
        get
        {
            var result = new Dictionary<string, Dictionary>();
            foreach (var feature in Data.GetValueOrDefault("Feature", new Array()).AsGodotArray())
            {
                var item = feature.AsGodotDictionary();
                result[item.GetValueOrDefault("Name", "").AsString()] =
                    item.GetValueOrDefault("Data", new Dictionary()).AsGodotDictionary();
            }
            return result;
        }
    }

    public override Dictionary Export()
    {
        var features = new Array();
        foreach (var (featureName, featureValue) in featureData)
            features.Add(new Dictionary { ["Name"] = featureName, ["Data"] = featureValue.Duplicate(true) });
        var result = base.Export();
        result["Feature"] = features;
        return result;
    }
}
