using System.Collections.Generic;
using Godot;

/// <summary>
/// Lets a rect query decide per candidate whether it counts and when the search is done.
/// </summary>
public interface ITowerDefenseCharacterRectSelector
{
    bool CanConsider(TowerDefenseCharacter character);
    bool Visit(TowerDefenseCharacter character, ref TowerDefenseCharacter match);
}

/// <summary>
/// Every character registered in the battle, with per-line lists rebuilt once per physics frame.
/// </summary>
public partial class TowerDefenseBattleCharacterRegistry : Node
{
    private readonly List<TowerDefenseCharacter> _characters = new();
    // Rebuilt as new lists, so a caller still walking the previous snapshot is not disturbed.
    private List<TowerDefenseCharacter> _clean = new();
    private Dictionary<int, List<TowerDefenseCharacter>> _lines = new();
    private ulong _frame = ulong.MaxValue;
    private ulong _membershipRevision;

    public bool HasRegisteredCharacters => _characters.Count > 0;

    /// <summary>
    /// Changes when a character joins or leaves and on every new physics frame, because lines and
    /// positions move between frames.
    /// </summary>
    public ulong QueryRevision { get { Sync(Engine.GetPhysicsFrames()); return _membershipRevision; } }

    public ulong GeometryRevision => QueryRevision;

    public void Register(TowerDefenseCharacter character)
    {
        if (_characters.Contains(character)) return;
        _characters.Add(character);
        _frame = ulong.MaxValue;
    }

    public void Unregister(TowerDefenseCharacter character)
    {
        if (!_characters.Remove(character)) return;
        _frame = ulong.MaxValue;
        TowerDefenseProcessModeDispatch.Map?.OnBattleCharacterRemoved(character);
    }

    private void Sync(ulong frame)
    {
        if (frame == _frame) return;
        _frame = frame;
        _membershipRevision++;
        _clean = new List<TowerDefenseCharacter>(_characters.Count);
        _lines = new Dictionary<int, List<TowerDefenseCharacter>>();
        for (int i = _characters.Count - 1; i >= 0; i--)
        {
            if (!IsInstanceValid(_characters[i]) || _characters[i].IsQueuedForDeletion()) _characters.RemoveAt(i);
        }
        foreach (var character in _characters)
        {
            _clean.Add(character);
            if (!_lines.TryGetValue(character.gridPos.Y, out var line)) _lines[character.gridPos.Y] = line = new();
            line.Add(character);
        }
    }

    public List<TowerDefenseCharacter> GetCleanCharactersList()
    {
        Sync(Engine.GetPhysicsFrames());
        return _clean;
    }

    public Godot.Collections.Array<TowerDefenseCharacter> GetCleanCharacters() => new(GetCleanCharactersList());

    public List<TowerDefenseCharacter> GetCharactersForLineList(int line)
    {
        Sync(Engine.GetPhysicsFrames());
        if (!_lines.TryGetValue(line, out var list)) _lines[line] = list = new();
        return list;
    }

    public Godot.Collections.Array GetCharactersForLine(int line)
    {
        var result = new Godot.Collections.Array();
        foreach (var character in GetCharactersForLineList(line)) result.Add(character);
        return result;
    }

    /// <summary>
    /// Characters whose cell lies within rangeX columns and rangeY rows of (x, y).
    /// </summary>
    public List<TowerDefenseCharacter> GetCharactersForGridWindowList(int x, int y, int rangeX, int rangeY = 0, bool includeDead = false)
    {
        var result = new List<TowerDefenseCharacter>();
        foreach (var character in GetCleanCharactersList())
        {
            if (!includeDead && (character.die || character.isDestroy)) continue;
            if (Mathf.Abs(character.gridPos.X - x) <= rangeX && Mathf.Abs(character.gridPos.Y - y) <= rangeY) result.Add(character);
        }
        return result;
    }

    /// <summary>
    /// Fills result with characters whose hit rect intersects rect (inclusive); int.MinValue or
    /// filterLine false means every line.
    /// </summary>
    public void FillCharactersIntersectingRectList(Rect2 rect, List<TowerDefenseCharacter> result, int line, bool filterLine)
    {
        result.Clear();
        var source = filterLine && line != int.MinValue ? GetCharactersForLineList(line) : GetCleanCharactersList();
        foreach (var character in source)
        {
            if (character.IsHitBoxEnabled && AabbShapeUtil.Intersects(rect, character.WorldHitRect)) result.Add(character);
        }
    }

    public void FillCharactersForWorldRectCandidatesListForFrame(Rect2 rect, List<TowerDefenseCharacter> result, int line, bool filterLine, ulong physicsFrame)
    {
        Sync(physicsFrame);
        FillCharactersIntersectingRectList(rect, result, line, filterLine);
    }

    public List<TowerDefenseCharacter> GetCharactersIntersectingRectList(Rect2 rect, int line = int.MinValue, bool filterLine = true)
    {
        var result = new List<TowerDefenseCharacter>();
        FillCharactersIntersectingRectList(rect, result, line, filterLine);
        return result;
    }

    /// <summary>
    /// Hands out the line list itself, without the camp's own members, when the line holds at most
    /// threshold characters; larger lines go through the rect query instead.
    /// </summary>
    public bool TryGetSmallCharactersForLineListExcludingCampForFrame(int line, TowerDefenseEnum.CHARACTER_CAMP excludedCamp, bool hitBoxOnly, int threshold, ulong physicsFrame, out List<TowerDefenseCharacter> result)
    {
        Sync(physicsFrame);
        result = null;
        var list = GetCharactersForLineList(line);
        if (list.Count > threshold) return false;
        result = new List<TowerDefenseCharacter>(list.Count);
        foreach (var character in list)
        {
            if (character.camp != excludedCamp && (!hitBoxOnly || character.IsHitBoxEnabled)) result.Add(character);
        }
        return true;
    }

    public bool HasCharacterOutsideCampWithConfigName(TowerDefenseEnum.CHARACTER_CAMP camp, string configName)
    {
        foreach (var character in GetCleanCharactersList())
        {
            if (character.camp != camp && character.config?.name == configName) return true;
        }
        return false;
    }

    public bool HasCharacterInCampWithDifferentConfigName(TowerDefenseEnum.CHARACTER_CAMP camp, string configName)
    {
        foreach (var character in GetCleanCharactersList())
        {
            if (character.camp == camp && character.config?.name != configName) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks the characters hitting rect that the selector considers, until it reports a match.
    /// </summary>
    public bool TrySelectCharacterIntersectingRectClassified<TSelector>(Rect2 rect, TowerDefenseEnum.CHARACTER_CAMP camp, string configName, bool needsTarget, bool needsCarrier, ref TSelector selector, out TowerDefenseCharacter match)
        where TSelector : struct, ITowerDefenseCharacterRectSelector
    {
        match = null;
        if (!needsTarget && !needsCarrier) return false;
        foreach (var character in GetCleanCharactersList())
        {
            if (!character.IsHitBoxEnabled || !AabbShapeUtil.Intersects(rect, character.WorldHitRect)) continue;
            if (selector.CanConsider(character) && selector.Visit(character, ref match)) return true;
        }
        return false;
    }
}
