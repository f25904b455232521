/*
 * Builds the level-select screen from lists of chapters: either the built-in list named by
 * Global.currentLevelChoose or, for the "__ModLevels" marker, each mod catalog that
 * ValriLioNavigation returns. Both paths go through AddLevels, which takes an open test and an
 * enter action, so only these two delegates differ between built-in and mod levels. A press ends
 * in Enter, which records the level on the manager and on Global and then loads the battle scene.
 */
using System;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Lists the levels of Global.currentLevelChoose as buttons ("__ModLevels": the levels of the mods'
/// catalogs); a press sets the level and enters the battle.
/// </summary>
public partial class LevelChoose : Control
{
    private const string ModLevels = "__ModLevels";

    private Container _levelList;

    public override void _Ready()
    {
        _levelList = GetNode<Container>("%LevelList");
        GetNode<BaseButton>("%BackButton").Pressed += () => SceneManager.Instance.ChangeScene("MainMenu", true);
        if (Global.Instance.currentLevelChoose == ModLevels)
        {
            foreach (var catalog in ValriLioNavigation.Catalogs(ValriLioNavigation.FilterModId))
            {
                // The save key starts empty and is filled per level by the with-expression below,
                // so one identity serves a whole catalog. A chapter with Lock set, or a chapter or
                // level whose OpenKey fails ModOpen, gives a disabled button.
                var identity = new ValriLioLevelIdentity(catalog.OwnerModId, catalog.Key, "", "Normal");
                AddLevels(catalog.Data,
                    (chapter, level) => !chapter.GetValueOrDefault("Lock", false).AsBool()
                        && TowerDefenseManager.ModOpen(chapter.GetValueOrDefault("OpenKey", "").AsString(), identity)
                        && TowerDefenseManager.ModOpen(level.GetValueOrDefault("OpenKey", "").AsString(), identity),
                    (level, chapterId, levelId) => EnterModLevel(identity with { LevelSaveKey = level["SaveKey"].AsString() }, chapterId, levelId));
            }
            return;
        }
        var manager = TowerDefenseManager.Instance;
        var levelLists = ResourceManager.LEVEL_RESOURCE.Data.AsGodotDictionary();
        // A currentLevelChoose missing from the level resource gives an empty dictionary, so the
        // screen shows no levels instead of failing.
        AddLevels(levelLists.GetValueOrDefault(Global.Instance.currentLevelChoose, new Godot.Collections.Dictionary()).AsGodotDictionary(),
            (_, level) => manager.CanOpenNextLevel(level),
            (level, chapterId, levelId) => Enter(manager.LoadNextLevelConfig(level), null, chapterId, levelId));
    }

    /// <summary>
    /// One button per level of each chapter; the levels not open yet are disabled.
    /// </summary>
    private void AddLevels(Godot.Collections.Dictionary levelList, Func<Godot.Collections.Dictionary, Godot.Collections.Dictionary, bool> isOpen,
        Action<Godot.Collections.Dictionary, int, int> enter)
    {
        var chapters = levelList.GetValueOrDefault("Chapter", new Godot.Collections.Array()).AsGodotArray();
        for (int chapterId = 0; chapterId < chapters.Count; chapterId++)
        {
            var chapter = chapters[chapterId].AsGodotDictionary();
            var levels = chapter.GetValueOrDefault("Level", new Godot.Collections.Array()).AsGodotArray();
            for (int levelId = 0; levelId < levels.Count; levelId++)
            {
                var level = levels[levelId].AsGodotDictionary();
                var button = new Button { Text = level.GetValueOrDefault("SaveKey", "").AsString() };
                button.Disabled = !isOpen(chapter, level);
                // Copies of the loop counters: a for-loop variable is shared by every iteration,
                // so capturing chapterId or levelId directly would make every button enter the
                // last ids.
                int c = chapterId, l = levelId;
                button.Pressed += () => enter(level, c, l);
                _levelList.AddChild(button);
            }
        }
    }

    private void EnterModLevel(ValriLioLevelIdentity identity, int chapterId, int levelId)
    {
        // An unresolved identity only logs the diagnostic, and the screen stays as it is.
        if (!ValriLioContentCatalog.TryResolve(identity, out var level, out string diagnostic))
        {
            GD.PushWarning("[LevelChoose] " + diagnostic);
            return;
        }
        Enter(level, identity, chapterId, levelId);
    }

    /// <summary>
    /// Sets the manager's level, the mod level session and the chosen ids, then changes to the
    /// battle scene.
    /// </summary>
    private void Enter(TowerDefenseLevelBaseConfig level, ValriLioLevelIdentity modLevel, int chapterId, int levelId)
    {
        if (level == null) return;
        // Clearing the mod session on a built-in level keeps an earlier mod selection from
        // carrying into this battle.
        if (modLevel == null) ValriLioLevelSession.Clear();
        else ValriLioLevelSession.Select(modLevel);
        TowerDefenseManager.Instance.currentLevelConfig = level;
        Global.Instance.enterLevelMode = modLevel == null ? "" : "ModLevel";
        Global.Instance.currentChapterId = chapterId;
        Global.Instance.currentLevelId = levelId;
        GetTree().ChangeSceneToFile(SandboxSession.BattleScenePath);
    }
}
