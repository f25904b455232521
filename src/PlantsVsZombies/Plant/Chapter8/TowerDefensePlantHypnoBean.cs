/*
 * When the explode component fires, the bean wakes its target zombie and hypnotizes it if it
 * belongs to another camp, possibly dropping sun first. It then does the same to every character
 * in its cell. The handler is subscribed in _Ready and removed on exit.
 */
using System.Collections.Frozen;
using Godot;

namespace PlantsVsZombies.Plant.Chapter8;

[Tool]
[ScriptPath("res://Asset/Anime/Character/Plant/Chapter8/HypnoBean/Scene/TowerDefensePlantHypnoBean.cs")]
public partial class TowerDefensePlantHypnoBean : TowerDefensePlant
{
    private ExplodeComponent _explodeComponent;

    public override void _Ready()
    {
        base._Ready();

        // In the editor no runtime component is fetched, so the field stays null and _ExitTree
        // skips unsubscribing.
        if (Engine.IsEditorHint()) return;
        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        _explodeComponent.OnExplode += Explode;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_explodeComponent?.IsReleased == false) _explodeComponent.OnExplode -= Explode;
    }

    public void Explode()
    {
        // The target may already be freed, so it is checked before use.
        if (IsInstanceValid(targetZombie))
        {
            targetZombie.WakeUp();
            if (targetZombie.camp != camp)
            {
                // Only the targeted zombie can drop sun: the HYPNOSES flag of unUseBuffFlags must be
                // clear and it must have no SpecialHelmet.
                if ((targetZombie.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.HYPNOSES) == 0
                    && !targetZombie.instance.ArmorHas("SpecialHelmet"))
                    BrainSunCreate(targetZombie.GetLogicalGlobalPosition(), 100);
                // The sun check runs first, so it reads the zombie's state from before it is
                // hypnotized.
                targetZombie.Hypnoses();
            }
        }

        if (IsInstanceValid(cell))
        {
            foreach (var c in cell.characterList)
            {
                if (c.instance.sleep) c.WakeUp();
                // Characters of the bean's own camp are only woken, never hypnotized.
                if (c.camp != camp) c.Hypnoses();
            }
        }
    }
}
