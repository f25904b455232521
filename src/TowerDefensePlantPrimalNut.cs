using Godot;
using Godot.Collections;
[Tool]
public partial class TowerDefensePlantPrimalNut: TowerDefensePlant
{
}
