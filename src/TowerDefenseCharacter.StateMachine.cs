public partial class TowerDefenseCharacter {
    public StateHandle CurrentStateHandle => StateMachine?.CurrentStateHandle;

    /// <summary>Sends an event to the main state machine; false when no transition took it.</summary>
    public bool SendStateEvent(string stateEvent) => StateMachine?.SendEvent(stateEvent) ?? false;
}
