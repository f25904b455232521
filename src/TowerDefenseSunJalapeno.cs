using Godot;

/// <summary>
/// Jalapeno sun; on the zombie side it takes sun away instead of giving it.
/// </summary>
[GlobalClass]
public partial class TowerDefenseSunJalapeno : TowerDefenseSunBase
{
    public bool zombieCamp;

    public override string GetGroupName() => "JalapenoSun";

    public override ObjectManagerConfig.OBJECT GetPoolKey() => ObjectManagerConfig.OBJECT.SUN_JALAPENO;

    public override long GetCollectValue() => zombieCamp ? -sunNum : sunNum;

    public override void OnRefresh() => zombieCamp = false;

    public override void OnReady() => dieDownTimer.Timeout += DieDown;
}
