/*
 * Builds and runs one battle: _Ready registers the control with the manager, looks up saved
 * progress, prepares the level config and starts InitBattle. InitBattle creates the process and
 * the features, initializes them, and awaits each feature's start-up before it restores progress
 * and sets isGameRunning. While that flag holds, each physics frame advances the features, the
 * bullet field and, with gameplay authority, the outcome check. GameOver clears the flag, which
 * stops the frame loop, and _ExitTree destroys the features and releases the manager's references.
 * Counters hand out sync ids and pending-operation ids, starting at 1.
 */
using System;
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The battle scene's control: it builds the process and the features named by the level config,
/// runs them each physics frame and keeps the battle's network ids and pending operations.
/// </summary>
public partial class TowerDefenseControlNew : Node2D
{
    [Export] public Node2D characterNode;
    [Export] public TowerDefenseInGameLevelControl levelControl;

    public TowerDefenseLevelBaseConfig levelConfig;
    public TowerDefenseBattleProcess process;
    /// <summary>
    /// Keyed by the featureData key without the "TowerDefenseBattleFeature" prefix, so
    /// GetFeature("X") finds the feature built from the class TowerDefenseBattleFeatureX.
    /// </summary>
    public readonly Dictionary<string, TowerDefenseBattleFeature> featureDictionary = new();
    public readonly List<TowerDefensePacketChangeCost> changeCostList = new();
    public readonly Dictionary<int, TowerDefenseCharacter> _syncCharacters = new();
    public readonly Dictionary<int, TowerDefenseInGamePacketShow> _syncPackets = new();
    // Each sync character's spawn message, which SendSyncCharacters resends to a client that joins late.
    public readonly Dictionary<int, Variant[]> _syncSpawnMessages = new();
    /// <summary>
    /// Every id in the victory set is also in the battle set: BeginPendingBattleOperation adds it
    /// to both, and CompletePendingBattleOperation removes it from both.
    /// </summary>
    private readonly HashSet<int> _pendingBattleOperations = new();
    private readonly HashSet<int> _pendingVictoryOperations = new();

    public bool isInit;
    public bool isGameRunning;
    public bool isGameFail;
    public double runGameTime;
    /// <summary>The mod level this battle plays, or null for a built-in level.</summary>
    public ValriLioLevelIdentity ModLevelIdentity { get; private set; }

    private int _nextSyncId;
    private int _nextPacketSyncId;
    private int _nextBattleOperationId;

    public bool HasPendingBattleOperations => _pendingBattleOperations.Count > 0;

    /// <summary>
    /// The battle cannot be won while an operation that blocks victory is still open.
    /// </summary>
    public bool HasPendingVictoryOperations => _pendingVictoryOperations.Count > 0;

    public override void _Ready()
    {
        var manager = TowerDefenseManager.Instance;
        manager.currentControl = this;
        ModLevelIdentity = Global.Instance.enterLevelMode == "ModLevel" ? ValriLioLevelSession.Current : null;
        // FindProgress has to run before the config is prepared, because PrepareForLaunch is told
        // whether the battle is being restored.
        FindProgress((levelConfig ?? manager.currentLevelConfig)?.name);
        levelConfig ??= ValriLioLevelPreparation.PrepareForLaunch(manager.currentLevelConfig, IsRestoring);
        characterNode ??= GetNodeOrNull<Node2D>("%CharacterNode");
        levelControl ??= GetNodeOrNull<TowerDefenseInGameLevelControl>("%LevelControl");
        // A control whose InitBattle already ran keeps its process and features when _Ready runs
        // again.
        if (!isInit) InitBattle();
    }

    /// <summary>
    /// Because this is async void, _Ready returns at the first await; isGameRunning stays false
    /// until every feature has finished, so _PhysicsProcess does nothing in the meantime.
    /// </summary>
    private async void InitBattle()
    {
        isInit = true;
        if (IsInstanceValid(levelControl)) levelControl.config = levelConfig as TowerDefenseLevelConfig;
        ValriLioExtensions.BeginBattle();
        // Drop handlers count pickups per battle.
        foreach (var collectable in ResourceManager.Instance.COLLECTABLES.Values)
            if (collectable is CollectableConfig { config: DropItemConfig { Handler: { } handler } }) handler.Reset();
        string processName = levelConfig switch
        {
            TowerDefenseLevelConfig classic => classic.processName?.ToString(),
            TowerDefenseLevelNewConfig modern => modern.processName?.ToString(),
            _ => null,
        };
        // A missing or unknown process name falls back to the base process.
        process = CreateByName<TowerDefenseBattleProcess>(processName) ?? new TowerDefenseBattleProcess();
        process.control = this;
        AddChild(process);

        if (levelConfig is TowerDefenseLevelNewConfig config)
        {
            foreach (var pair in config.featureData)
            {
                string name = pair.Key;
                var feature = CreateByName<TowerDefenseBattleFeature>("TowerDefenseBattleFeature" + name);
                if (feature == null)
                {
                    GD.PushWarning($"[Battle] Unknown feature '{name}'.");
                    continue;
                }
                feature.control = this;
                featureDictionary[name] = feature;
            }
            // A second pass, so that every feature is created and registered before any Init runs;
            // an Init can therefore find the other features through GetFeature.
            foreach (var pair in config.featureData)
            {
                if (featureDictionary.TryGetValue(pair.Key, out var feature))
                    feature.Init(pair.Value);
            }
        }
        // Grid metrics come from the map feature and are needed by the features' GameInit.
        TowerDefenseManager.Instance.MapIsChange();
        // The features start one after another, in dictionary order, each waiting for the previous
        // one to finish.
        foreach (var feature in featureDictionary.Values)
            await (IsRestoring ? feature.GameInitFromProgress() : feature.GameInit());
        // The saved state is applied only after every feature has set itself up from progress.
        _progress?.Restore(this);
        isGameRunning = true;
        ValriLioExtensions.Notify(IsRestoring ? ValriLioLifecyclePoints.Restored : ValriLioLifecyclePoints.Ready, new(levelConfig?.name ?? "", IsRestoring ? "restored" : "ready"));
        ValriLioPresentation.Mount(levelControl, ValriLioPresentationPoints.BattleHud, "battle-hud");
        ValriLioRuntimeSession.PublishIsolated(ValriLioHookPoints.BattleStarted, new ValriLioBattleEvent { Battle = this, Reason = "ready" });
        MultiPlayerManager.Instance?.BattleReady();
    }

    /// <summary>
    /// Creates the named class of this assembly when it derives from T.
    /// </summary>
    private static T CreateByName<T>(string typeName) where T : class
    {
        if (string.IsNullOrEmpty(typeName)) return null;
        // A name without an assembly part is looked up in the executing assembly and the core
        // library; a type that does not derive from T gives null rather than an exception.
        Type type = Type.GetType(typeName);
        return type != null && typeof(T).IsAssignableFrom(type) ? Activator.CreateInstance(type) as T : null;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!isGameRunning) return;
        // The clock advances only while the battle runs, so the time before the features finish
        // starting and the time after GameOver are not counted.
        runGameTime += delta;
        foreach (var feature in featureDictionary.Values)
            feature.Process(delta);
        if (IsInstanceValid(BulletField.Instance)) BulletField.Instance.Update(delta, Engine.GetPhysicsFrames());
        // Only the side with gameplay authority decides whether the battle is won or lost.
        if (TowerDefenseManager.HasGameplayAuthority) process?.EvaluateOutcome();
    }

    public override void _ExitTree()
    {
        foreach (var feature in featureDictionary.Values)
            feature.Destroy();
        if (TowerDefenseManager.Instance != null)
            TowerDefenseManager.Instance.ReleaseBattleReferences(this, true);
        ValriLioPresentation.Unmount(levelControl);
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.Exited, new(levelConfig?.name ?? "", "exited"));
        ValriLioExtensions.EndBattle();
        ValriLioRuntimeSession.PublishIsolated(ValriLioHookPoints.BattleEnded, new ValriLioBattleEvent { Battle = this, Reason = "exited" });
    }

    public TowerDefenseBattleFeature GetFeature(string name) =>
        featureDictionary.TryGetValue(name, out var feature) ? feature : null;

    public T GetFeature<T>(string name) where T : class => GetFeature(name) as T;

    public void GameOver(bool win)
    {
        // Clearing the flag first stops the frame loop from evaluating the outcome again while the
        // results are handled.
        isGameRunning = false;
        isGameFail = !win;
        MultiPlayerManager.Instance?.SendGameOver(win);
        if (win && IsInstanceValid(levelControl)) levelControl.awardCreate = true;
        if (win && ModLevelIdentity != null) ValriLioPlayerProgressService.RecordFinish(ModLevelIdentity);
        // A two-player battle keeps no progress, so it leaves the single-player one alone.
        if (!Global.IsMultiplayerMode) GameSaveManager.Instance.DeleteLevelProgress(levelConfig?.name ?? "", ModLevelIdentity);
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.Result, new(levelConfig?.name ?? "", "result", win ? "win" : "lose"));
        if (win) TowerDefenseManager.Instance.RecordLevelFinish();
        // Coins picked up in the battle are kept whether it was won or lost.
        GameSaveManager.Instance.Save();
        // A loss pauses the tree and opens the restart dialog; a win creates the level reward
        // instead.
        if (win) TowerDefenseManager.Instance.LevelRewardCreate();
        else OpenRestartDialog();
    }

    public void TipsPlay(string text, double duration)
    {
        if (IsInstanceValid(levelControl)) levelControl.TipsPlay(text, duration);
    }

    /// <summary>
    /// Dropped packets live under the character node like the characters they can plant.
    /// </summary>
    public void AddDroppedPacket(TowerDefenseInGamePacketShow packet)
    {
        characterNode.AddChild(packet);
    }

    public int GetNextSyncId() => ++_nextSyncId;

    public int GetNextPacketSyncId() => ++_nextPacketSyncId;

    /// <summary>
    /// Registering an id again replaces the earlier character, and the id is stored on the
    /// character as well.
    /// </summary>
    public void RegisterSyncCharacter(int syncId, TowerDefenseCharacter character) { _syncCharacters[syncId] = character; character.syncId = syncId; }

    public void RegisterSyncPacket(int syncId, TowerDefenseInGamePacketShow packet) => _syncPackets[syncId] = packet;

    /// <summary>
    /// Opens an operation (ids start at 1); with blocksVictory the battle cannot be won until it
    /// completes.
    /// </summary>
    public int BeginPendingBattleOperation(bool blocksVictory = true)
    {
        // The first call returns 1 and the next returns 2. Ids are never reused, so
        // IsPendingBattleOperationCurrent on a completed id stays false.
        int id = ++_nextBattleOperationId;
        _pendingBattleOperations.Add(id);
        if (blocksVictory) _pendingVictoryOperations.Add(id);
        return id;
    }

    public void CompletePendingBattleOperation(int operationId)
    {
        // Completing an unknown or already completed id does nothing.
        _pendingBattleOperations.Remove(operationId);
        _pendingVictoryOperations.Remove(operationId);
    }

    public bool IsPendingBattleOperationCurrent(int operationId) => _pendingBattleOperations.Contains(operationId);

    public bool ChangeCostAdd(TowerDefensePacketChangeCost changeCost)
    {
        // Returns false for null or a change cost already in the list, so each one is held once.
        if (changeCost == null || changeCostList.Contains(changeCost)) return false;
        changeCostList.Add(changeCost);
        return true;
    }

    /// <summary>
    /// Returns false when the change cost was not in the list.
    /// </summary>
    public bool ChangeCostRemove(TowerDefensePacketChangeCost changeCost) => changeCostList.Remove(changeCost);
}
