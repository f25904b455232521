// Battle lookups the plants make.
public partial class TowerDefenseManager
{
	public TowerDefenseBattleFeatureRainMode GetRainModeFeature() =>
		currentControl?.GetFeature(FeatureName_RainMode) as TowerDefenseBattleFeatureRainMode;
}
