using Godot;

/// <summary>
/// Launched into the air: the character jumps once (or over and over with repeatJump) and
/// every landing deals landingDamage if it belongs to another camp than landingDamageCamp.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffPogo : TowerDefenseCharacterBuffConfig
{
    private const double JumpTime = 1.0;
    private const float JumpHeight = 80f;

    [Export] public bool repeatJump = true;
    [Export] public bool clearArmorOnExit = true;
    [Export] public double landingDamage;
    [Export] public int landingDamageCamp = -1;
    [Export] public double currentTime;

    public override void _Init()
    {
        key = "Pogo";
    }

    public override bool Step(double delta)
    {
        if (!Jump(delta))
            return false;
        if (landingDamage > 0 && (int)character.camp != landingDamageCamp && TowerDefenseManager.HasGameplayAuthority)
            character.Hurt(landingDamage, true);
        return !repeatJump || character.IsDie();
    }

    public override void StepReadOnlyClient(double delta) => Jump(delta);

    // Moves the body along its jump arc; true on landing, when the next jump starts.
    private bool Jump(double delta)
    {
        currentTime += delta;
        double t = Mathf.Min(currentTime / JumpTime, 1.0);
        SetHeight((float)(4 * t * (1 - t)) * JumpHeight);
        if (currentTime < JumpTime)
            return false;
        currentTime = 0;
        return true;
    }

    private void SetHeight(float height)
    {
        if (GodotObject.IsInstanceValid(character.transformPoint))
            character.transformPoint.Position = new Vector2(character.transformPoint.Position.X, -height);
    }

    public override void Exit()
    {
        SetHeight(0);
        if (!clearArmorOnExit || character.instance == null)
            return;
        foreach (var armor in character.instance.armorList.ToArray())
            character.instance.ArmorDelete(armor.ArmorName, true);
    }

    public override void ExitReadOnlyClient() => SetHeight(0);
    public override void Destroy() => SetHeight(0);
}
