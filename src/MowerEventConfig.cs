using Godot;

/// <summary>
/// One thing a mower does to the character it runs over; MowerConfig runs its eventList in order.
/// </summary>
[GlobalClass]
public partial class MowerEventConfig : Resource
{
  public virtual void Execute(TowerDefenseCharacter character)
  {
  }
}
