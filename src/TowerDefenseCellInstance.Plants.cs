using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static TowerDefenseEnum;

// Cell queries and changes the plants make.
public partial class TowerDefenseCellInstance
{
    // The plant standing around the others in the cell (a pumpkin-like cover).
    public TowerDefenseCharacter characterSurround
        => GetCharacterList().FirstOrDefault(c => c is TowerDefensePlant && c.config != null && c.config.plantGridType.Contains(PLANTGRIDTYPE.SURROUND));

    /// <summary>A copy of the cell's characters that stays valid while the cell changes; validOnly drops dying ones.</summary>
    public List<TowerDefenseCharacter> GetCharacterListSave(bool validOnly)
        => GetCharacterList().Where(c => !validOnly || !c.IsDie()).ToList();

    /// <summary>Turns every plant of the cell that filter accepts into characterName.</summary>
    public void TransformPlantsTo(string characterName, Action<TowerDefenseCharacter> onTargetReady, Func<TowerDefenseCharacter, bool> filter, bool syncBodyHp)
    {
        foreach (var character in GetCharacterListSave(true))
            if (character is TowerDefensePlant && character.CanBeReplacedByTransform && (filter == null || filter(character)))
                character.TransformTo(characterName, syncBodyHp, onTargetReady);
    }

    // A hologram gives up its place in the cell, so a real plant may stand there.
    public void ReleaseHologramGridOccupancy(TowerDefenseCharacter character) => characterList.Remove(character);

    /// <summary>Places character (planted from packet) in this cell; visible plays the planting sound.</summary>
    public void CharacterPlant(TowerDefensePacketConfig packet, TowerDefenseCharacter character, bool visible, bool setCell)
    {
        if (!GodotObject.IsInstanceValid(character))
            return;
        if (setCell || !GodotObject.IsInstanceValid(character.cell))
            character.cell = this;
        character.packet ??= packet;
        AddCharacter(character);
        if (visible)
            AudioManager.Instance?.AudioPlay("Plant", AudioManagerEnum.TYPE.SFX);
    }

    /// <summary>Whether packet can go here as the imitater's projection (neither of them counts as blocking).</summary>
    public bool CanPlantProjection(TowerDefensePacketConfig packet, TowerDefenseCharacter imitater, TowerDefenseCharacter projection)
    {
        bool hadImitater = characterList.Remove(imitater);
        bool hadProjection = GodotObject.IsInstanceValid(projection) && characterList.Remove(projection);
        try
        {
            return CanPacketPlant(packet);
        }
        finally
        {
            if (hadImitater) characterList.Add(imitater);
            if (hadProjection) characterList.Add(projection);
        }
    }

    /// <summary>The offsets of every cell a character stands in: its own, the rows it spans and a big plant's extra cells.</summary>
    public static IEnumerable<Vector2I> EnumerateFootprintOffsets(TowerDefenseCharacter character)
    {
        for (int row = -character.lineSpan; row <= character.lineSpan; row++)
            yield return new Vector2I(0, row);
        if (character.config is TowerDefensePlantConfig plantConfig)
            foreach (var offset in plantConfig.extendGrid)
                if (offset.X != 0 || Math.Abs(offset.Y) > character.lineSpan)
                    yield return offset;
    }

    /// <summary>Takes the character out of every cell of its footprint.</summary>
    public static void ReleaseOccupiedCells(TowerDefenseCharacter character)
    {
        foreach (var offset in EnumerateFootprintOffsets(character))
            TowerDefenseManager.GetMapCell(character.gridPos + offset)?.characterList.Remove(character);
    }
}
