using Godot;

/// <summary>
/// One item of the shop table: what the shop shows (category, name, icon, cost) and what a purchase
/// stores (saveType: "ZenGardenPlant", "ZenGardenUpgrade" or a supply; saveKey: the upgrade or
/// supply name).
/// </summary>
[GlobalClass]
public partial class ShopItemStageConfig : Resource
{
    [Export] public string category = "";
    [Export] public string name = "";
    [Export] public Texture2D icon;
    [Export] public int cost;
    [Export] public string saveType = "";
    [Export] public string saveKey = "";
}
