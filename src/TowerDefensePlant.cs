using Godot;

/// <summary>
/// A plant: planted from a packet into a cell, it stands still and runs its abilities while
/// awake and in battle.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlant : TowerDefenseCharacter
{
    private const string PlantStateId = "plant.plant";

    // The scene's own states of the main machine, as the zombies' stateTransitions
    // ("from>event>to", an empty from is any state); "ToIdle" goes back to plant.plant.
    [Export] public string[] stateTransitions = [];

    public TowerDefensePlant()
    {
        camp = TowerDefenseEnum.CHARACTER_CAMP.PLANT;
    }

    public override void _Ready()
    {
        if (!CachedEditorHint && StateMachine == null)
            BuildStateMachine();
        base._Ready();
        if (CachedEditorHint)
            return;
        if (inGame && IsInstanceValid(cell))
            cell.AddCharacter(this);
    }

    private void BuildStateMachine()
    {
        var machine = new StateMachine();
        var idle = machine.AddState(PlantStateId);
        machine.AddTransition("", "ToIdle", PlantStateId);
        TowerDefenseZombie.AddSceneTransitions(machine, stateTransitions);
        StateMachine = machine;
        machine.Start(PlantStateId);
        idle.Entered += IdleEntered;
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);
        // As the zombies' states, the plant's count in unscaled seconds and scale by timeScale themselves.
        if (!CachedEditorHint && inGame && !isDestroy && !IsSleep())
            StateMachine?.PhysicsProcess(delta);
    }

    // Hooks a plant's abilities (components, timers) into the battle once it is planted.
    protected virtual void BindBattlefieldAbilities() { }

    /// <summary>Abilities run only for a living, awake plant in battle (not a preview).</summary>
    public bool CanRunAbility() => inGame && !editorPreviewMode && !isDestroy && !IsDie() && !IsSleep();

    public bool CanTargetWithAbility(TowerDefenseCharacter target)
        => IsInstanceValid(target) && target.camp != camp && !target.IsDie() && !target.isDestroy && target.IsHitBoxEnabled;

    public virtual bool CanStackPlant(TowerDefensePacketConfig packet) => false;
    public virtual bool TryStackPlant(TowerDefensePacketConfig packet) => false;

    public override void Destroy(bool freeInstance = true)
    {
        if (IsInstanceValid(cell))
            cell.RemoveCharacter(this);
        base.Destroy(freeInstance);
    }
}
