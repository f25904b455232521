/// <summary>
/// The battle control of the Cube Box Blover scenes; it runs the battle like TowerDefenseControlNew.
/// </summary>
public partial class CubeBoxBloverControl : TowerDefenseControlNew
{
}
