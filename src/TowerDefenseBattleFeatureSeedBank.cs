using Godot;

/// <summary>
/// The seed bank the player plants from, with the bank settings of this battle.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureSeedBank : TowerDefenseBattleFeature
{
    public TowerDefenseLevelSeedBankConfig config;
    public TowerDefenseInGameSeedBank seedBank;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        config = data.GetValueOrDefault("Config", default(Variant)).AsGodotObject() as TowerDefenseLevelSeedBankConfig;
        seedBank = control.GetNodeOrNull<TowerDefenseInGameSeedBank>("%SeedBank");
    }
}
