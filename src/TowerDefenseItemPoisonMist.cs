using System.Collections.Generic;
using Godot;

/// <summary>
/// A poison mist left where a poison bottle lands: for lifeTime seconds it poisons, dps per second,
/// the characters of the other camp standing on its cell (TowerDefenseCharacterEventPoisonMist).
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseItemPoisonMist : TowerDefenseItem
{
    [Export] public double dps = 30;
    [Export] public double lifeTime = 10;
    private double _time;
    private readonly List<TowerDefenseCharacter> _targets = new();

    /// <summary>
    /// Creates the mist (or bottle) named characterName on the cell and announces it to the peers;
    /// hypnoses puts it on the plants' side.
    /// </summary>
    public static TowerDefenseCharacter Spawn(string characterName, Vector2I gridPos, double groundHeight, bool hypnoses)
    {
        var mist = CreateCharacter(characterName, TowerDefenseManager.GetMapCellPlantPos(gridPos), gridPos, groundHeight);
        if (!IsInstanceValid(mist))
            return null;
        if (hypnoses)
            mist.EnsureSpawnHypnosis(true);
        TowerDefenseManager.PublishSpawnedCharacter(characterName, mist, true);
        return mist;
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        var manager = TowerDefenseManager.Instance;
        if (Engine.IsEditorHint() || !inGame || isDestroy || manager == null || !TowerDefenseManager.HasGameplayAuthority)
            return;
        _time += delta;
        _targets.Clear();
        manager.characterRegistry.FillCharactersIntersectingRectList(new Rect2(manager.GetMapCellPos(gridPos), manager.GetMapGridSize()), _targets, int.MinValue, false);
        foreach (var target in _targets)
            if (target != this)
                TowerDefenseCharacterEventPoisonMist.Run(GetLogicalGlobalPosition(), target, dps * delta, gridPos, camp);
        if (_time >= lifeTime)
            Destroy();
    }
}
