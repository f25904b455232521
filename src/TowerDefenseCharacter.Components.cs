using Godot;

// The component runtimes the battle reaches on any character, and the input they are fed.
public partial class TowerDefenseCharacter
{
    public ShadowComponent shadowComponent => componentManager?.GetRuntime<ShadowComponent>();

    // Components see every press, also one the packet picker takes: each decides for itself.
    public override void _Input(InputEvent @event)
    {
        if (!CachedEditorHint)
            componentManager?.ProcessInput(@event);
    }
}
