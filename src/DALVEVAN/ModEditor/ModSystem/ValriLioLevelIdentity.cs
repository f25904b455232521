namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>One mod level: the catalog it comes from, its save key and the chosen difficulty.</summary>
public sealed record ValriLioLevelIdentity(string OwnerModId, string CatalogKey, string LevelSaveKey, string Difficulty);
