// The component runtimes the battle reaches on any character.
public partial class TowerDefenseCharacter
{
    public ShadowComponent shadowComponent => componentManager?.GetRuntime<ShadowComponent>();
}
