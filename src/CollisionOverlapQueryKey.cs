/// <summary>Exact rect, line filter and excluded camp of one cached overlap query.</summary>
public readonly record struct CollisionOverlapQueryKey(Godot.Rect2 Rect, int Line, TowerDefenseEnum.CHARACTER_CAMP ExcludedCamp);
