/*
 * Buff that speeds the character up and, when its timer runs out, destroys it and leaves a crater.
 * Step advances the timer on both the authoritative and read-only sides and turns on the sprite's
 * blink shader as a warning. The other read-only, cancel and remove paths only set or clear that
 * blink flag.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterBuffTabooBean : TowerDefenseCharacterBuffConfig
{
    private static readonly Color TABOO_BEAN_COLOR = new Color(0.359f, 0.359f, 0.359f, 1f);
    
    [Export] public double time = 35.0;

    [Export] public double currentTime;

    [Export] public double produceTimeScaleValue = 3.0;

    [Export] public bool blink = false;

    public override bool HasPendingDamage => true;
    public override Color FrameMeshColorMultiplier => TABOO_BEAN_COLOR;
    public override double? produceTimeScaleOverride => produceTimeScaleValue;
    public override bool AffectsHologram => true;

    public override void _Init()
    {
        key = "TabooBean";
    }

    public override void Enter()
    {
    }

    public override void EnterReadOnlyClient()
    {
        character.SetSpriteGroupShaderParameter("blink", blink);
    }

    public override bool Step(double delta)
    {
        // Multiplies rather than assigns, so the factor of 5 combines with any other scaling
        // applied to timeScale.
        character.timeScale *= 5;
        currentTime += delta;
        // Blinking starts once, in the final 5 seconds: with time 35 it turns on at currentTime
        // 30, and the flag keeps the shader from being set again every step.
        if (!blink && currentTime >= time - 5.0)
        {
            character.SetSpriteGroupShaderParameter("blink", true);
            blink = true;
        }
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta)
    {
        Step(delta);
    }

    public override void SyncPresentationReadOnlyClient()
    {
        character.SetSpriteGroupShaderParameter("blink", blink);
    }

    public override void Exit()
    {
        // When the buff finishes, the character is destroyed and a ground crater is left in its
        // place.
        character.Destroy(true);
        character.CraterCreate(true, "CraterDayGround");
    }

    public override void ExitReadOnlyClient()
    {
        character.SetSpriteGroupShaderParameter("blink", false);
    }

    public override void Remove()
    {
        Cancel();
    }

    public override void Cancel()
    {
        ExitReadOnlyClient();
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        // Reapplying the buff is ignored, so the running countdown is neither reset nor extended.
        return;
    }
}
