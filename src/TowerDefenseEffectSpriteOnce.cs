using Godot;

/// <summary>
/// Plays one clip of an Adobe Animate sprite once, then frees itself.
/// </summary>
[GlobalClass]
public partial class TowerDefenseEffectSpriteOnce : TowerDefenseEffectBase
{
    public AdobeAnimateSprite sprite;
    private string _clip = "";
    private bool _playing;

    public static TowerDefenseEffectSpriteOnce Create() => new();

    public void Init(PackedScene scene, string clip) => InitScene(scene.Instantiate<AdobeAnimateSprite>(), clip);

    /// <summary>Takes the sprite as its child; an empty clip plays the sprite's own clip.</summary>
    public void InitScene(AdobeAnimateSprite scene, string clip)
    {
        sprite = scene;
        _clip = clip ?? "";
        if (sprite.GetParent() == null)
            AddChild(sprite);
        if (IsInsideTree())
            Play();
    }

    public override void _Ready()
    {
        base._Ready();
        // A scene made with the sprite inside it plays that sprite.
        if (sprite == null)
            foreach (var child in GetChildren())
                if (child is AdobeAnimateSprite childSprite)
                {
                    sprite = childSprite;
                    break;
                }
        Play();
    }

    private void Play()
    {
        if (_playing)
            return;
        _playing = true;
        if (!IsInstanceValid(sprite) || sprite.flashAnimeData == null)
        {
            QueueFree();
            return;
        }
        sprite.OnAnimeCompleted += _ => QueueFree();
        sprite.SetAnimation(_clip != "" ? _clip : sprite.clip, false);
    }
}
