// A cache slot is the reusable candidate list itself.
global using CollisionCandidateCacheEntry = System.Collections.Generic.List<TowerDefenseCharacter>;
