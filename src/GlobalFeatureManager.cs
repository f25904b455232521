using Godot;

/// <summary>
/// Game features the player unlocks (e.g. "Shop"); an unlock is a saved feature value above zero.
/// </summary>
public partial class GlobalFeatureManager : Node
{
    public static GlobalFeatureManager Instance { get; private set; }

    public override void _EnterTree()
    {
        Instance = this;
    }

    public bool IsUnlocked(string feature) =>
        GameSaveManager.Instance.GetFeatureValue(feature) > 0;
}
