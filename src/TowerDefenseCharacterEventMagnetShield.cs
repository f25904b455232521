using System;
using Godot;

/// <summary>A shield of num hitpoints made from an armour a magnet took.</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventMagnetShield : TowerDefenseCharacterEventBase
{
    [Export] public double num = 200;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target) => Run(pos, target, num);

    public static void Run(Vector2 pos, TowerDefenseCharacter target, double num)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || target.IsDie() || target.instance == null || num <= 0)
            return;
        // A stronger shield replaces a weaker one; shields do not stack.
        target.instance.shieldValue = Math.Max(target.instance.shieldValue, num);
        target.showHealthComponent?.MarkDirty();
    }
}
