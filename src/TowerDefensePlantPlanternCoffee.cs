/*
 * A plant that grants a timed haste buff to friendly plants and zombies in its wake coverage, and
 * strips that buff when it leaves play. _Ready fetches the timer component and subscribes Timeout
 * to it. BatchUpdate starts the Aura timer whenever it is not running. Each Aura timeout applies
 * the aura on the peer with gameplay authority and then reschedules itself. On _ExitTree the
 * handler is unsubscribed and RemoveAuraHaste deletes the haste from covered targets unless
 * another live coffee plant still covers them.
 */
using Godot;

/// <summary>
/// Plant Planter Coffee.
/// </summary>
[Tool]
public partial class TowerDefensePlantPlanternCoffee : TowerDefensePlant
{
    /// <summary>
    /// The same key is used to add the haste and to look it up for removal, so both sides must
    /// agree on it.
    /// </summary>
    public const string HasteBuffKey = "CoffeeLight";
    public const double HasteTimeScaleValue = 1.25;
    /// <summary>
    /// The aura fires every 1 second while each buff lasts 5 seconds, so a target that stays
    /// covered is buffed again long before its haste runs out.
    /// </summary>
    private const double AuraInterval = 1.0;
    private const double HasteDuration = 5.0;

    private CharacterTimerComponent _timerComponent;
    private PointLight2D _light;

    /// <summary>
    /// Initialize.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();

        if (Engine.IsEditorHint())
            return;

        // This can yield null, which every later use checks for.
        _timerComponent = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
        // This must follow the assignment above, or the null check in BindBattlefieldAbilities
        // would skip the subscription.
        BindBattlefieldAbilities();
        _light = GetNodeOrNull<PointLight2D>("%Light");

        AudioManager.Instance.AudioPlay("Plantern", AudioManagerEnum.TYPE.SFX);
    }

    protected override void BindBattlefieldAbilities()
    {
        // A null component makes the comparison null rather than false, so nothing is subscribed.
        if (_timerComponent?.IsReleased == false)
        {
            _timerComponent.OnTimeout += Timeout;
        }
    }
    public override void _ExitTree()
    {
        if (_timerComponent?.IsReleased == false)
            _timerComponent.OnTimeout -= Timeout;

        // Timeout is unsubscribed first, so no aura tick can re-add the haste during this cleanup.
        RemoveAuraHaste();
        base._ExitTree();
    }
    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint())
            return;

        // Stop updating while the game is paused.
        if (!TowerDefenseManager.Instance.IsGameRunning())
            return;
        if (!inGame)
            return;

        // The light shows only on night maps when the MapEffect setting is on.
        if (GodotObject.IsInstanceValid(_light))
            _light.Visible = TowerDefenseManager.GetMapIsNight() && GameSaveManager.Instance.GetConfigValue("MapEffect").AsBool();

        // Restart the aura timer if it stopped.
        if (_timerComponent == null)
            return;
        // _Ready never starts the timer, so the first run comes from here.
        if (!_timerComponent.IsRunning("Aura"))
            _timerComponent.Run("Aura", AuraInterval);
    }

    /// <summary>
    /// Aura timeout handler.
    /// </summary>
	public void Timeout(string timerName)
    {
        // Other timers on the shared component are ignored.
        if (timerName == "Aura")
        {
            // Without authority the timer still reschedules, but no buffs are applied.
            if (TowerDefenseManager.HasGameplayAuthority)
                ApplyAura();
            _timerComponent.Run("Aura", AuraInterval);
        }
    }

    /// <summary>
    /// Apply the coffee haste buff to friendly plants and zombies in range.
    /// </summary>
	public void ApplyAura()
    {
        Godot.Collections.Array characters = TowerDefenseManager.Instance.GetCampFriendly(camp, true, true);
        foreach (Variant value in characters)
        {
            TowerDefenseCharacter character = value.As<TowerDefenseCharacter>();
            // Only plants and zombies can receive the haste.
            if ((character is not TowerDefensePlant && character is not TowerDefenseZombie) ||
                !GodotObject.IsInstanceValid(character) || character == this ||
                character.IsEffectImmune ||
                character is TowerDefensePlantBowlingBase || !GodotObject.IsInstanceValid(character.instance))
                continue;
            // Range comes from this plant's sleep component, so a plant without one buffs nobody.
            if (sleepComponent?.CoversWakeTarget(character) != true)
                continue;

            character.sleepComponent?.ReevaluateEnvironmentState();

            // Skips targets whose buff component is missing or released.
            if (character.buff?.IsReleased ?? true)
                continue;

            character.buff.AddBuff(new TowerDefenseCharacterBuffCoffee()
            {
                key = HasteBuffKey,
                timeScaleValue = HasteTimeScaleValue,
                time = HasteDuration,
            });
        }
    }

    /// <summary>
    /// Remove the coffee light haste when this Plantern leaves the field.
    /// Another Plantern in range keeps its haste; buffs with any other key stay.
    /// </summary>
    private void RemoveAuraHaste()
    {
        // Only the authoritative peer removes buffs, and only for a plant that was in game.
        if (Engine.IsEditorHint() || !inGame || !ToolReadyForAuraCleanup())
            return;

        Godot.Collections.Array characters = TowerDefenseManager.Instance.GetCampFriendly(camp, true, true);
        for (int index = 0; index < characters.Count; index++)
        {
            TowerDefenseCharacter character = characters[index].As<TowerDefenseCharacter>();
            if (!GodotObject.IsInstanceValid(character) || character == this ||
                !GodotObject.IsInstanceValid(character.instance))
                continue;
            if (sleepComponent?.CoversWakeTarget(character) != true)
                continue;
            if (character.buff?.IsReleased ?? true)
                continue;
            // A different buff type stored under this key is left untouched.
            if (character.BuffGet(HasteBuffKey) is not TowerDefenseCharacterBuffCoffee)
                continue;
            // For example, if two coffee plants cover one zombie and the first leaves, the zombie
            // keeps its haste.
            if (IsCoveredByAnotherLight(character))
                continue;

            character.BuffDelete(HasteBuffKey);
        }
    }

    /// <summary>
    /// Check whether another map Plantern in range keeps the haste alive, using the same wake rules as the application scan.
    /// </summary>
    private bool IsCoveredByAnotherLight(TowerDefenseCharacter target)
    {
        Godot.Collections.Array characters = TowerDefenseManager.Instance.GetCampFriendly(camp, true, false);
        for (int index = 0; index < characters.Count; index++)
        {
            TowerDefensePlantPlanternCoffee plantern = characters[index].As<TowerDefenseCharacter>() as TowerDefensePlantPlanternCoffee;
            // Dead, destroyed or freed coffee plants and this plant itself cannot keep a target
            // covered.
            if (plantern == null || plantern == this || !GodotObject.IsInstanceValid(plantern) ||
                plantern.die || plantern.isDestroy)
                continue;
            // A coffee plant with no sleep component counts as not covering the target.
            if (plantern.sleepComponent?.CoversWakeTarget(target) ?? false)
                return true;
        }
        return false;
    }

    private bool ToolReadyForAuraCleanup()
    {
        return GodotObject.IsInstanceValid(TowerDefenseManager.Instance) &&
            TowerDefenseManager.HasGameplayAuthority;
    }
}
