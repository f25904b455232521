/*
 * Keeps a bounded list of death records in age order: Add appends at the end and, once full,
 * evicts from the front. Lookups scan from the end, so they always find the newest record of a
 * camp first.
 */
using System.Collections.Generic;

/// <summary>
/// The latest zombie deaths of a battle, oldest dropped first once the capacity is reached.
/// </summary>
public sealed class TowerDefenseDeathHistory
{
    private readonly int _capacity;
    private readonly List<TowerDefenseDeathRecord> _records = new();

    public TowerDefenseDeathHistory(int capacity)
    {
        _capacity = capacity;
    }

    public int Count => _records.Count;

    public void Add(TowerDefenseDeathRecord record)
    {
        // With capacity 3 holding A, B and C, adding D removes A first, leaving B, C, D.
        if (_records.Count >= _capacity)
            _records.RemoveAt(0);
        _records.Add(record);
    }

    public void Clear() => _records.Clear();

    public bool HasDeathRecord(TowerDefenseEnum.CHARACTER_CAMP camp, bool requireAngelEligible)
        => FindLatest(camp, requireAngelEligible) >= 0;

    /// <summary>Removes and returns the newest record of the camp.</summary>
    public bool TryTakeLatest(TowerDefenseEnum.CHARACTER_CAMP camp, bool requireAngelEligible, out TowerDefenseDeathRecord record)
    {
        int index = FindLatest(camp, requireAngelEligible);
        if (index < 0)
        {
            record = null;
            return false;
        }
        record = _records[index];
        _records.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Returns the index of the newest matching record, or -1 if none matches; when
    /// requireAngelEligible is false, the AngelEligible flag is ignored.
    /// </summary>
    private int FindLatest(TowerDefenseEnum.CHARACTER_CAMP camp, bool requireAngelEligible)
    {
        for (int i = _records.Count - 1; i >= 0; i--)
        {
            var record = _records[i];
            if (record.Camp == camp && (!requireAngelEligible || record.AngelEligible))
                return i;
        }
        return -1;
    }
}
