/*
 * Finds plant stack hosts: a character counts only if it is a valid Godot instance implementing
 * IPlantStackHost, and a cell is scanned for a host accepting a packet.
 */
using Godot;

public static class PlantStack
{
    public static IPlantStackHost Find(TowerDefenseCharacter character)
    {
        if (!GodotObject.IsInstanceValid(character))
        {
            return null;
        }

        return character as IPlantStackHost;
    }

    public static bool IsStackHost(TowerDefenseCharacter character, string kind)
    {
        IPlantStackHost host = Find(character);
        return host != null && host.stackPlacementKind == kind;
    }

    public static IPlantStackHost FindHost(TowerDefenseCellInstance cell, TowerDefensePacketConfig packet)
    {
        if (!GodotObject.IsInstanceValid(cell))
        {
            return null;
        }

        // The first match in characterList order wins; an empty list or no accepting host yields
        // null.
        foreach (TowerDefenseCharacter character in cell.characterList)
        {
            IPlantStackHost host = Find(character);
            if (host != null && host.CanStackPlant(packet))
            {
                return host;
            }
        }

        return null;
    }
}
