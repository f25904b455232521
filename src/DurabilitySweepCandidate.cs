/// <summary>A target met by a durability-blocking sweep and how far along the sweep it is entered.</summary>
public readonly record struct DurabilitySweepCandidate(TowerDefenseCharacter Character, float EntryDistance);
