using Godot;

/// <summary>
/// Hypnosis for a while: the character fights for the other camp until time runs out, then turns
/// back (a lasting hypnosis needs no buff).
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffHypnoses : TowerDefenseCharacterBuffConfig
{
    // The tint of a charmed character.
    public static readonly Color CharmColor = new Color(1f, 0.6f, 1f, 1f);

    [Export] public double time = 15;
    [Export] public double currentTime;

    public override Color FrameMeshColorMultiplier => CharmColor;

    public override void _Init()
    {
        key = "Hypnoses";
    }

    /// <summary>Bosses, the effect-immune and those immune to hypnosis cannot be turned.</summary>
    public static bool IsImmune(TowerDefenseCharacter character)
        => !GodotObject.IsInstanceValid(character) || character.instance == null || character.IsEffectImmune || character.IsBossCharacter
           || (character.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.HYPNOSES) != 0;

    public override bool CanApplyTo(TowerDefenseCharacter target) => !IsImmune(target);

    public override bool Step(double delta)
    {
        currentTime += delta;
        return currentTime >= time;
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is TowerDefenseCharacterBuffHypnoses hypnoses)
            time = Mathf.Max(time - currentTime, hypnoses.time) + currentTime;
    }

    public override void Exit()
    {
        if (GodotObject.IsInstanceValid(character) && character.instance is { hypnoses: true } && !character.IsDie())
            character.Hypnoses();
    }
}
