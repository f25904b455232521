/*
 * Each update, this plant finds melonpult plants of its own camp among the characters the registry
 * returns for a grid window at its position, and adds scaled time to a heat timer per target cell.
 * When a timer reaches 15 seconds, that cell's plants are transformed into fire melons. Timers are
 * keyed by the text "x,y" of the target's grid position and are rebuilt on every update, so a cell
 * with no valid target loses its progress. The timers can be saved and restored through the
 * variant save dictionary.
 */
using System.Collections.Generic;
using Godot;

[Tool]
public partial class TowerDefensePlantFireMelon : TowerDefensePlant
{
    private Dictionary<string, double> _heatTimes = new();
    private Dictionary<string, double> _nextHeatTimes = new();
    /// <summary>
    /// Instance ids of melons already sent to transform, so CanHeat skips them on later updates
    /// while they still appear in the window.
    /// </summary>
    private readonly HashSet<ulong> _pendingTransforms = new();
    private readonly List<TowerDefenseCharacter> _candidates = new();

    private const double HeatDuration = 15d;
    private const string OriginalMelonName = "PlantMelonpult";
    private const string FireMelonName = "PlantFireMelon";

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint() || editorPreviewMode || !TowerDefenseManager.HasGameplayAuthority || !inGame || IsDie() || isDestroy || !TowerDefenseManager._IsGameRunning())
            return;

        // When abilities cannot run, progress is zero, so valid targets keep their current timers
        // without advancing.
        var progress = CanRunAbility() ? delta * GetTimerTimeScale(true) : 0d;
        CollectCandidates();
        _nextHeatTimes.Clear();
        for (var i = 0; i < _candidates.Count; i++)
        {
            var target = _candidates[i];
            if (!CanHeat(target))
                continue;
            var key = $"{target.gridPos.X},{target.gridPos.Y}";
            // A missing key leaves elapsed at 0. For example, at time scale 1 and 60 updates per
            // second, reaching 15 takes about 900 updates.
            _heatTimes.TryGetValue(key, out var elapsed);
            elapsed += progress;
            if (elapsed >= HeatDuration)
            {
                TransformMelon(target);
                _pendingTransforms.Add(target.GetInstanceId());
            }
            else
            {
                _nextHeatTimes[key] = elapsed;
            }
        }
        (_heatTimes, _nextHeatTimes) = (_nextHeatTimes, _heatTimes);
    }

    private void CollectCandidates()
    {
        _candidates.Clear();
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.Instance?.characterRegistry))
            return;
        foreach (var character in TowerDefenseManager.Instance.characterRegistry.GetCharactersForGridWindowList(gridPos.X, gridPos.Y, 1, 1, false))
            _candidates.Add(character);
    }

    private bool CanHeat(TowerDefenseCharacter target)
    {
        return GodotObject.IsInstanceValid(target)
               && target is TowerDefensePlant
               && target.inGame
               && target.config?.name == OriginalMelonName
               && target.camp == camp
               && !target.IsDie()
               && !target.isDestroy
               && !target.IsQueuedForDeletion()
               && !target.IsEffectImmune
               && !target.IsBossCharacter
               && target.CanBeReplacedByTransform
               && !_pendingTransforms.Contains(target.GetInstanceId());
    }

    private static void TransformMelon(TowerDefenseCharacter target)
    {
        var cell = target.cell;
        if (!GodotObject.IsInstanceValid(cell))
            return;
        // The predicate is true for members whose config name differs from the melonpult name.
        cell.TransformPlantsTo(FireMelonName, null, member => member.config?.name != OriginalMelonName, false);
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        var heatTimes = new Godot.Collections.Dictionary();
        foreach (var pair in _heatTimes)
            heatTimes[pair.Key] = pair.Value;
        return new Godot.Collections.Dictionary { ["heatTimes"] = heatTimes };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Clearing first means that save data without the key restores no heat progress.
        _heatTimes.Clear();
        if (!data.TryGetValue("heatTimes", out var heatTimesVariant))
            return;
        foreach (KeyValuePair<Variant, Variant> pair in heatTimesVariant.AsGodotDictionary())
            _heatTimes[pair.Key.AsString()] = pair.Value.AsDouble();
    }
}
