using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// A rolling plant strikes each enemy of its row once when its hit box meets the enemy's;
/// the plant decides in OnBowling what the strike does.
/// </summary>
public class BowlingComponent : CharacterComponentRuntime
{
    public event Action<TowerDefenseCharacter> OnBowling;
    private readonly HashSet<TowerDefenseCharacter> _struck = new();

    protected override void OnPhysicsProcess(double delta)
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null || !TowerDefenseManager.HasGameplayAuthority || Owner.IsDie() || Owner.isDestroy)
            return;
        Rect2 rect = Owner.WorldHitRect;
        foreach (var target in manager.GetCharacterLineList(Owner.gridPos.Y))
        {
            if (!GodotObject.IsInstanceValid(target) || target == Owner || target.camp == Owner.camp || !target.IsHitBoxEnabled
                || _struck.Contains(target) || !rect.Intersects(target.WorldHitRect))
                continue;
            _struck.Add(target);
            OnBowling?.Invoke(target);
        }
    }

    protected override void OnRuntimeReleased() => _struck.Clear();
}
