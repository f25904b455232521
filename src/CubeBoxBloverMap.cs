/// <summary>
/// The map node of the Cube Box Blover scenes; it holds the map like TowerDefenseMapControl.
/// </summary>
public partial class CubeBoxBloverMap : TowerDefenseMapControl
{
}
