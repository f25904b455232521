namespace TemplateProject.Asset.Anime.Character.Plant.Chapter4.WallnutABC.WallnutABC_C.Scene;
using Godot;

[Tool]
public partial class TowerDefensePlantWallnutABC_C : TowerDefensePlant
{
    
}
