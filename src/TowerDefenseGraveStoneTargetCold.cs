/*
 * Destroying this gravestone flashes the screen blue, then creates an explosion at its position
 * one physics frame later, carrying the exported event list and no camp.
 */
using Godot;

[Tool]
public partial class TowerDefenseGraveStoneTargetCold : TowerDefenseGravestone
{
    [Export]
    public Godot.Collections.Array<TowerDefenseCharacterEventBase> eventList = [];

    public bool boom = false;
    public override async void DestroySet()
    {
        // The boom flag turns repeat calls into no-ops, so only one flash and one explosion
        // happen.
        if (boom)
        {
            return;
        }

        boom = true;
        ViewManager.Instance.FullScreenColorBlink(new Color("#1E90FF", 0.5f) , 0.1, true);

        var explosionPosition = GetLogicalGlobalPosition();

        await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);

        TowerDefenseExplode.CreateExplode(
            explosionPosition,
            new Vector2(1.5f, 1.5f),
            eventList,
            new Godot.Collections.Array<TowerDefenseCharacter>(),
            TowerDefenseEnum.CHARACTER_CAMP.NOONE,
            -1,
            false,
            true,
            -1,
            0);
    }
}
