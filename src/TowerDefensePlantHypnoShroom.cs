using Godot;

/// <summary>
/// A hypno-shroom: the first awake bite hypnotizes the eater over to the plant's camp, and the
/// shroom is used up.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlantHypnoShroom : TowerDefensePlant
{
    // Set once the shroom has hypnotized its eater; it only waits to be removed then.
    public bool over;

    public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        if (over || type != "Eat" || IsSleep() || !TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(character))
        {
            base.AttackDeal(character, type, num);
            return;
        }
        over = true;
        HypnotizeEater(character);
        Destroy();
    }

    protected virtual void HypnotizeEater(TowerDefenseCharacter eater)
    {
        if (eater.camp != camp && !eater.IsHardControlImmune)
            eater.Hypnoses();
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        var data = base.ExportVariantSave();
        data["over"] = over;
        return data;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        base.ImportVariantSave(data);
        over = data.GetValueOrDefault("over", false).AsBool();
    }
}
