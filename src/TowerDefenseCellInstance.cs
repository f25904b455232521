using System.Collections.Generic;
using Godot;
using static TowerDefenseEnum;

/// <summary>
/// One cell of the battle map: its ground (from a TowerDefenseCellConfig) and the characters
/// standing in it, bottom (pot, lily pad) to top (pumpkin) in the order they arrived.
/// </summary>
public partial class TowerDefenseCellInstance : Resource
{
    public Vector2I gridPos;
    public TowerDefenseCellConfig config;
    // The ground's rise across the cell (0 at the left edge, 1 at the right), in pixels.
    public CurveTexture groundHeightCurve;
    public readonly List<TowerDefenseCharacter> characterList = new();

    public void Init(TowerDefenseCellConfig cellConfig)
    {
        config = cellConfig;
        groundHeightCurve = cellConfig.groundHeightCurve;
    }

    public bool isWater => config != null && config.gridType.Contains(PLANTGRIDTYPE.WATER);

    public double GetGroundHeight(double offsetX = 0.5)
    {
        var curve = groundHeightCurve?.Curve;
        return curve != null ? curve.Sample((float)offsetX) : 0;
    }

    public List<TowerDefenseCharacter> GetCharacterList()
    {
        characterList.RemoveAll(character => !IsInstanceValid(character) || character.isDestroy);
        return characterList;
    }

    public void AddCharacter(TowerDefenseCharacter character)
    {
        if (!characterList.Contains(character))
            characterList.Add(character);
    }

    public void RemoveCharacter(TowerDefenseCharacter character) => characterList.Remove(character);

    /// <summary>
    /// The character of the cell a shot of this camp hits: the tallest one a direct shot reaches
    /// (a pumpkin before what it covers), or the topmost one for a lobbed shot.
    /// </summary>
    public TowerDefenseCharacter GetTarget(int collisionFlags, CHARACTER_CAMP attackerCamp, bool enemyOnly, bool catapult)
    {
        TowerDefenseCharacter best = null;
        foreach (var character in GetCharacterList())
        {
            if (character.IsDie() || !character.IsHitBoxEnabled || character.instance == null
                || (character.instance.maskFlags & collisionFlags) == 0
                || enemyOnly && character.camp == attackerCamp)
                continue;
            // Later entries stand on top, so they win ties.
            if (best == null || catapult || character.instance.height >= best.instance.height)
                best = character;
        }
        return best;
    }

    /// <summary>
    /// Whether the packet's character can be planted here: its ground types must meet the cell's
    /// ground (or the ground a planted pot or lily pad makes), the cell must be free unless
    /// allowOccupied, and the row open for planting unless ignoreLineUse.
    /// </summary>
    public bool CanPacketPlant(TowerDefensePacketConfig packet, bool allowOccupied = false, bool ignoreGridType = false, bool ignoreLineUse = true)
    {
        var characterConfig = packet?.characterConfig;
        if (characterConfig == null)
            return false;
        if (!ignoreLineUse && TowerDefenseManager.Instance != null && !TowerDefenseManager.Instance.GetMapLineUse(gridPos.Y))
            return false;
        var ground = new List<PLANTGRIDTYPE>();
        if (config != null)
            ground.AddRange(config.gridType);
        bool occupied = false;
        foreach (var character in GetCharacterList())
        {
            if (character is TowerDefenseGravestone { BlocksPlanting: true })
                occupied = true;
            if (character is not TowerDefensePlant || character.IsDie() || character.config == null)
                continue;
            if (character.config.plantGridOverrideType != PLANTGRIDTYPE.NOONE)
                ground.Add(character.config.plantGridOverrideType);
            else
                occupied = true;
        }
        if (occupied && !allowOccupied)
            return false;
        if (ignoreGridType || characterConfig.plantGridType.Contains(PLANTGRIDTYPE.ALL))
            return true;
        foreach (var type in characterConfig.plantGridType)
            if (ground.Contains(type)) return true;
        return false;
    }
}
