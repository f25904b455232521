using Godot;

[GlobalClass]
public partial class UnlockConditionPacketBankCategoryPacketUnlockNumConfig : UnlockConditionBaseConfig
{

    [Export] public string packetBankName = "";
    [Export] public string category = "";
    [Export] public int num = 1;


    public override bool Check()
    {
        var packetBank = TowerDefenseManager.GetPacketBankData(packetBankName);
        // Local count shadows the exported minimum; the final check reads this.num.
        int num = 0;
        if (IsInstanceValid(packetBank))
        {
            var array = packetBank.GetCategory(category);
            foreach (var data in array)
            {
                var packetName = (string)data;
                if (GameSaveManager.Instance.GetTowerDefensePacketValue(packetName).GetValueOrDefault("Unlock", false).AsBool())
                {
                    num++;
                }
            }
        }
        // A missing bank leaves the count at 0, so this passes only when the minimum is 0 or
        // below.
        return num >= this.num;
    }
}
