// What the plants ask of an item.
public partial class TowerDefenseItem
{
    // Whether attacks look at the item at all (a shield in front of plants may be ignored).
    public bool canCheck = true;
}
