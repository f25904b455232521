/*
 * Holds one character's live copy of a component and moves it through Created, Active and
 * Released. Bind attaches the owner and definition and marks it Active before the OnBound hook
 * runs. PhysicsProcess ticks the state machine and then the subclass only while the component is
 * Active and Alive. Release runs once, calling the detach hook before the state changes and the
 * release hook after the state machine is dropped.
 */
using Godot;

public enum ComponentRuntimeLifecycle
{
    Created,
    Active,
    Released,
}

public enum ComponentDetachReason
{
    Removed,
    OwnerReleased,
}

/// <summary>
/// The per-character state of a component, built from a CharacterComponentDefinition and driven
/// by the character's CharacterComponentManager.
/// </summary>
public abstract class CharacterComponentRuntime
{
    public TowerDefenseCharacter Owner { get; private set; }
    public CharacterComponentDefinition ComponentDefinition { get; private set; }
    public ComponentRuntimeLifecycle Lifecycle { get; private set; } = ComponentRuntimeLifecycle.Created;
    public bool IsReleased => Lifecycle == ComponentRuntimeLifecycle.Released;
    // Cleared to stop the component's gameplay while it stays attached.
    public bool Alive { get; set; } = true;
    /// <summary>
    /// Lowercase alias that reads and writes the same Alive flag.
    /// </summary>
    public bool alive { get => Alive; set => Alive = value; }
    // Null for components that run without states.
    public StateMachine StateMachine { get; protected set; }

    /// <summary>
    /// Empty when there is no definition or it has no key.
    /// </summary>
    public string Key => ComponentDefinition?.key ?? "";

    public void SetAlive(bool value) => Alive = value;

    /// <summary>
    /// For example, a CannonComponent bound to a definition with an empty key reports
    /// "CannonComponent".
    /// </summary>
    public string GetRealName() => string.IsNullOrEmpty(Key) ? GetType().Name : Key;

    protected virtual bool AllowInputOutsideComponentBattlefield => false;
    internal virtual bool WantsInput => false;

    /// <summary>
    /// Input reaches a component only while it is Active, it asks for input, and its owner is in
    /// game, unless a subclass allows input outside the battlefield.
    /// </summary>
    internal bool AcceptsInput => WantsInput && Lifecycle == ComponentRuntimeLifecycle.Active
        && (AllowInputOutsideComponentBattlefield || Owner.inGame);

    internal void Bind(TowerDefenseCharacter owner, CharacterComponentDefinition definition)
    {
        Owner = owner;
        ComponentDefinition = definition;
        // Lifecycle is set before OnBound, so the hook already sees the component as Active.
        Lifecycle = ComponentRuntimeLifecycle.Active;
        OnBound();
    }

    internal void Release(ComponentDetachReason reason)
    {
        // A second Release does nothing, so ReleaseAll after RemoveRuntimeComponent cannot run the
        // hooks twice.
        if (IsReleased)
            return;
        // OnDetaching runs while the component still reads as Active and still has its state
        // machine.
        OnDetaching(reason);
        Lifecycle = ComponentRuntimeLifecycle.Released;
        StateMachine?.Release();
        StateMachine = null;
        OnRuntimeReleased();
    }

    internal void PhysicsProcess(double delta)
    {
        // A component that is not yet bound, already released, or not Alive skips both the state
        // machine and OnPhysicsProcess.
        if (!Alive || Lifecycle != ComponentRuntimeLifecycle.Active)
            return;
        StateMachine?.PhysicsProcess(delta);
        OnPhysicsProcess(delta);
    }

    protected virtual void OnBound() { }
    protected virtual void OnDetaching(ComponentDetachReason reason) { }
    protected virtual void OnRuntimeReleased() { }
    protected virtual void OnPhysicsProcess(double delta) { }
    internal virtual void ProcessInput(InputEvent inputEvent) { }
}
