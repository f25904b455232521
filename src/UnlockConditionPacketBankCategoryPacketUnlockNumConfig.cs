/*
 * Passes once at least num packets in one category of a named packet bank are marked unlocked in
 * the save data.
 */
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
        int unlocked = 0;
        // With no valid bank the count stays zero, so Check passes only if num is zero or less.
        if (IsInstanceValid(packetBank))
        {
            var array = packetBank.GetCategory(category);
            foreach (var data in array)
            {
                var packetName = (string)data;
                if (GameSaveManager.Instance.GetTowerDefensePacketValue(packetName).GetValueOrDefault("Unlock", false).AsBool())
                {
                    unlocked++;
                }
            }
        }
        // For example, num 2 with one of three packets unlocked returns false.
        return unlocked >= num;
    }
}
