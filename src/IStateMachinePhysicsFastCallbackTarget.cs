/// <summary>
/// Lets a state run its physics step through one interface call and an id instead of a delegate.
/// </summary>
public interface IStateMachinePhysicsFastCallbackTarget
{
    void InvokeStateMachinePhysicsFastCallback(int callbackId, double delta);
}
