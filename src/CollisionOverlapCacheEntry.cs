// A cache slot is the reusable overlap list itself.
global using CollisionOverlapCacheEntry = System.Collections.Generic.List<TowerDefenseCharacter>;
