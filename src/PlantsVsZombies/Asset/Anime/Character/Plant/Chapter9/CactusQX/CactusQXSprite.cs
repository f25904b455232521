using Godot;

namespace PlantsVsZombies.Asset.Anime.Character.Plant.Chapter9.CactusQX
{
    [Tool]
    public partial class CactusQXSprite : AdobeAnimateSpriteBase
    {
    }
}
