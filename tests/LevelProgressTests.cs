using DALVEVAN.ModEditor.ModSystem;
using Xunit;

// The saved battle progress: one entry per level, written, read and deleted under the same key.
// Only static C# is reached; no GodotObject is made.
public class LevelProgressTests
{
    [Fact]
    public void ModLevelProgressIsKeptApartFromBuiltInAndOtherMods()
    {
        var modLevel = new ValriLioLevelIdentity("modA", "levels", "1-1", "Normal");
        string builtIn = GameSaveManager.LevelProgressKey("1-1", null);
        string mod = GameSaveManager.LevelProgressKey("1-1", modLevel);

        Assert.Equal("1-1", builtIn);
        Assert.NotEqual(builtIn, mod);
        Assert.NotEqual(mod, GameSaveManager.LevelProgressKey("1-1", modLevel with { OwnerModId = "modB" }));
    }
}
