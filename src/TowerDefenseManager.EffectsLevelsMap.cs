/*
 * Spawns visual effects, pooled death drops and coins, and keeps the sun count, level progression,
 * game-mode queries and map-grid geometry for the battle scene. One-shot effects go through either
 * a batched sprite registration or a retained particle spawn, and each path can fall back to the
 * other. Falling items are popped from the object pool and recorded into whatever replication
 * capture is active; on flush, the host sends each recorded spawn that is still valid to peers.
 * Map queries read the map battle feature and return fixed fallback values when the feature, its
 * config or its control is not valid. Grid conversions use one-based rows and columns against the
 * gridBeginPos, gridSize and gridNum fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;

/// <summary>
/// 防御塔管理类，包含场景内大部分管理函数，代码层敏感
/// </summary>
public partial class TowerDefenseManager : Node2D
{
    /// <summary>
    /// Registers a one-shot sprite effect with the shared batcher instead of instancing a node. It
    /// returns false with a default handle when the scene is null or no batcher can be obtained.
    /// With a transform the effect is placed there; without one the identity registration is used.
    /// </summary>
    public static bool TryCreateEffectSpriteOnceGpu(
        PackedScene scene,
        out TowerDefenseEffectSpriteOnceGpuHandle handle,
        Vector2I gridPos = default,
        string clips = "",
        Transform2D? transform = null,
        Action<string> onAnimeCompleted = null)
    {
        handle = default;
        if (scene == null)
        {
            return false;
        }

        // The default Vector2I is (0,0), so an explicit (0,0) is also turned into (-1,-1). The
        // grid is one-based (see CheckMapGridPosIn), so (-1,-1) lies outside every map.
        gridPos = gridPos == default
            ? new Vector2I(-1, -1)
            : gridPos;
        TowerDefenseEffectSpriteOnceBatcher batcher = TowerDefenseEffectSpriteOnceBatcher.GetOrCreateNodeFreeFast();
        if (batcher == null)
        {
            return false;
        }

        return transform.HasValue
            ? batcher.TryRegisterNodeFree(scene, gridPos, clips, transform.Value, onAnimeCompleted, out handle)
            : batcher.TryRegisterNodeFreeIdentity(scene, gridPos, clips, onAnimeCompleted, out handle);
    }

    /// <summary>
    /// Both scenes load on first access and are cached in their backing fields, so later reads skip
    /// the load.
    /// </summary>
    private static PackedScene TOWER_DEFENSE_EFFECT_PARTICLES_ONCE => _towerDefenseEffectParticlesOnce ??= GD.Load<PackedScene>("uid://dbyd0mqkya1j3");
    private static PackedScene TOWER_DEFENSE_EFFECT_SPRITE_ONCE => _towerDefenseEffectSpriteOnce ??= GD.Load<PackedScene>("uid://dwvgduivkprow");

    public TowerDefenseEffectParticlesOnce CreateEffectParticlesSceneOnce(GPUParticles2DOnece scene, Vector2I gridPos = default)
    {
        // This uses the same (0,0) to (-1,-1) rule as the sprite path. gridPos is set only after
        // InitScene has received the particle scene.
        gridPos = gridPos == default
                ? new Vector2I(-1, -1)
                : gridPos;
        TowerDefenseEffectParticlesOnce effect = TowerDefenseEffectParticlesOnce.Create();

        effect.InitScene(scene);
        effect.gridPos = gridPos;

        return effect;
    }

    public TowerDefenseEffectSpriteOnce CreateEffectSpriteSceneOnce(AdobeAnimateSprite scene, Vector2I gridPos = default, string clip = "")
    {
        // The clip name goes to InitScene together with the sprite, and the grid position is
        // stamped afterwards, as in the particles variant.
        gridPos = gridPos == default
                ? new Vector2I(-1, -1)
                : gridPos;
        TowerDefenseEffectSpriteOnce effect = TowerDefenseEffectSpriteOnce.Create();

        effect.InitScene(scene, clip);
        effect.gridPos = gridPos;

        return effect;
    }

    public static bool TryCreateEffectSceneOnceFast(
        PackedScene scene,
        Node2D parent,
        Vector2I gridPosition,
        Vector2 globalPosition,
        bool preferSprite = false)
    {
        // It rejects a null scene, a freed parent, or a position with NaN or infinite components
        // before either spawn path is tried.
        if (scene == null
            || !GodotObject.IsInstanceValid(parent)
            || !globalPosition.IsFinite())
        {
            return false;
        }

        // Rotation 0 with globalPosition as origin gives a pure translation, which the batched
        // sprite path uses. The particle path takes parent and globalPosition directly instead.
        Transform2D transform = new(0.0f, globalPosition);
        // preferSprite only picks which path runs first. The result is true when either path
        // succeeds and false only when both fail.
        if (preferSprite)
        {
            if (TryCreateEffectSpriteOnceGpu(
                    scene,
                    out _,
                    gridPosition,
                    transform: transform))
            {
                return true;
            }

            return TowerDefenseEffectParticlesOnce.TrySpawnRetained(
                scene,
                parent,
                gridPosition,
                globalPosition,
                out _);
        }

        if (TowerDefenseEffectParticlesOnce.TrySpawnRetained(
                scene,
                parent,
                gridPosition,
                globalPosition,
                out _))
        {
            return true;
        }

        return TryCreateEffectSpriteOnceGpu(
            scene,
            out _,
            gridPosition,
            transform: transform);
    }
    public Vector2 GetRewardSpawnPosition()
    {
        // Without a map feature a fixed fallback point is returned.
        if (GetMapFeature() == null)
        {
            return new Vector2(400.0f, 120.0f);
        }

        Vector2 gridBegin = GetMapGridBeginPos();
        // X is the midpoint between the grid's left edge and right edge, and Y is one row below
        // the grid top. Example: begin (100,80), 9 columns, size (80,98) gives right = 820, X =
        // 460, Y = 178. gridBegin comes from the feature, but the right edge uses the gridBeginPos
        // field.
        return new Vector2((float)((gridBegin.X + GetMapGroundRight()) * 0.5), gridBegin.Y + gridSize.Y);
    }
    /// <summary>
    /// 生成僵尸死亡掉落物，沙盒模式下不会生成
    /// </summary>
    public TowerDefenseGroundItemBase FallingObjectCreate(Vector2 pos, double height = 0, Vector2 velocity = default, double gravity = 0)
    {
        // Death drops are chosen first and built second. No pick, including in sandbox, returns
        // null without touching the pool.
        if (!TryPickZombieDeathFallingObject(out ObjectManagerConfig.OBJECT id))
        {
            return null;
        }

        return FallingObjectItemCreate(id, pos, height, velocity, gravity);
    }

    public bool TryPickZombieDeathFallingObject(out ObjectManagerConfig.OBJECT id)
    {
        // Sandbox battles never drop anything, and NOONE is reported as the id.
        if (GodotObject.IsInstanceValid(currentControl)
            && currentControl.process is TowerDefenseBattleProcessSandbox)
        {
            id = ObjectManagerConfig.OBJECT.NOONE;
            return false;
        }

        // Zen-garden loot takes priority over the regular death-drop table.
        if (ZenGardenLoot.TryPick(out id))
        {
            return true;
        }

        // NOONE counts as "no drop". It comes either from the table's pick or from an invalid
        // table.
        id = GodotObject.IsInstanceValid(ZOMBIE_DEATH_FALLING_OBJECT)
            ? ZOMBIE_DEATH_FALLING_OBJECT.Pick()
            : ObjectManagerConfig.OBJECT.NOONE;
        return id != ObjectManagerConfig.OBJECT.NOONE;
    }

    public TowerDefenseGroundItemBase FallingObjectItemCreate(ObjectManagerConfig.OBJECT id, Vector2 pos, double height = 0, Vector2 velocity = default, double gravity = 0)
    {
        // NOONE never reaches the pool, so nothing is popped for it.
        if (id == ObjectManagerConfig.OBJECT.NOONE)
        {
            return null;
        }

        Node2D characterNode = GetCharacterNode();
        // The item is popped already parented under the character node.
        Node node = ObjectManager.PoolPop(id, characterNode);
        // This covers a null result and a non-Node2D result. Any valid node is pushed back so the
        // pool entry is not lost.
        if (node is not Node2D itemNode)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                ObjectManager.PoolPush(id, node);
            }

            return null;
        }

        // A Node2D that is not a ground item is also returned to its pool under the same id.
        if (node is not TowerDefenseGroundItemBase item)
        {
            ObjectManager.PoolPush(id, node);
            return null;
        }

        // The position is set before coin Init and before recording, so both see the final spawn
        // point.
        itemNode.GlobalPosition = pos;
        if (node is TowerDefenseCoinBase coin)
        {
            // The registry value overrides coin.num only when it is positive; otherwise the coin
            // keeps its current num. The handler is always assigned, and becomes null when the id
            // has no registry entry.
            DropItemConfig dropConfig = DropItemRegistry.GetById(id);
            if (dropConfig != null && dropConfig.Value > 0)
            {
                coin.num = dropConfig.Value;
            }
            coin.handler = dropConfig?.Handler;
            // Storing the id on the coin ties it to the pool key it was popped from.
            coin.poolKey = id;

            // Init runs after num, handler and poolKey are set.
            coin.Init(height, velocity, gravity);
        }

        // Every returned item is recorded, not only coins, so replication covers all falling
        // objects.
        CaptureFallingObjectSpawn(item, id, pos, height, velocity, gravity);
        return item;
    }

    internal IDisposable BeginFallingObjectReplicationCapture()
    {
        // The new capture is given the capture active at this moment. The caller is meant to
        // dispose the returned object to end the capture.
        return new FallingObjectReplicationCapture(this, _activeFallingObjectReplicationCapture);
    }

    private void CaptureFallingObjectSpawn(
        TowerDefenseGroundItemBase item,
        ObjectManagerConfig.OBJECT objectId,
        Vector2 position,
        double height,
        Vector2 velocity,
        double gravity)
    {
        // Nothing is recorded when no capture is active.
        _activeFallingObjectReplicationCapture?.Record(item, objectId, position, height, velocity, gravity);
    }

    private void FlushFallingObjectSpawns(List<FallingObjectSpawnRecord> records)
    {
        // Only a multiplayer host sends spawns. Clients and single-player discard the records.
        if (!Global.IsMultiplayerMode || !MultiPlayerManager.IsHost)
        {
            return;
        }

        foreach (FallingObjectSpawnRecord record in records)
        {
            // Items freed between recording and flush are skipped.
            if (!GodotObject.IsInstanceValid(record.Item))
            {
                continue;
            }

            // Position, velocity, gravity and height are the values at spawn, but gridPos is read
            // from the item at flush time.
            MultiPlayerManager.Instance?.SendSpawnFallingObject(
                record.ObjectId,
                record.Position.X,
                record.Position.Y,
                record.Velocity.X,
                record.Velocity.Y,
                record.Gravity,
                record.Height,
                record.Item.gridPos.X,
                record.Item.gridPos.Y);
        }
    }

    /// <summary>
    /// The death-drop table loads lazily and is cached after first use.
    /// </summary>
    private static FallingObjectConfig ZOMBIE_DEATH_FALLING_OBJECT => _zombieDeathFallingObject ??=
        GD.Load<FallingObjectConfig>("uid://ct867xau74s6u");
    /// <summary>
    /// 获取游戏模式
    /// </summary>
    public static TowerDefenseEnum.LEVEL_FINISH_METHOD GetGameMethod()
    {
        // This reads the static Instance, so it works from static callers. WAVE is returned when
        // there is no valid control or when the level config is not a TowerDefenseLevelConfig.
        if (GodotObject.IsInstanceValid(Instance.currentControl))
        {
            TowerDefenseLevelConfig curLevelConfig = Instance.currentControl.levelConfig as TowerDefenseLevelConfig;
            return curLevelConfig != null
                ? curLevelConfig.finishMethod
                : TowerDefenseEnum.LEVEL_FINISH_METHOD.WAVE;
        }

        return TowerDefenseEnum.LEVEL_FINISH_METHOD.WAVE;
    }
    /// <summary>
    /// 是否是IZM模式（堕神保卫）
    /// </summary>
    public bool IsIZMMode()
    {
        // In the level editor, the mode comes from the editor's level config and only exact IZM
        // counts. In play, QUIZ levels also count as IZM mode.
        if (IsLevelEditorStage())
        {
            return TryGetEditorFinishMethod(out TowerDefenseEnum.LEVEL_FINISH_METHOD method)
                   && method == TowerDefenseEnum.LEVEL_FINISH_METHOD.IZM;
        }

        TowerDefenseEnum.LEVEL_FINISH_METHOD curMethod = GetGameMethod();
        return curMethod == TowerDefenseEnum.LEVEL_FINISH_METHOD.IZM ||
               curMethod == TowerDefenseEnum.LEVEL_FINISH_METHOD.QUIZ;
    }
    /// <summary>
    /// 是否是IZM2模式（与神同锄 Dig with God）
    /// </summary>
    public bool IsIZM2Mode()
    {
        // In the editor the mode comes from the editor's level config; otherwise from
        // GetGameMethod. Only IZM2 matches in both cases.
        if (IsLevelEditorStage())
        {
            return TryGetEditorFinishMethod(out TowerDefenseEnum.LEVEL_FINISH_METHOD method)
                   && method == TowerDefenseEnum.LEVEL_FINISH_METHOD.IZM2;
        }

        return GetGameMethod() == TowerDefenseEnum.LEVEL_FINISH_METHOD.IZM2;
    }

    private static bool IsLevelEditorStage()
    {
        // All three conditions must hold: a Global instance, the editor flag, and the current
        // scene name.
        return Global.Instance != null
               && Global.Instance.isEditor
               && SceneManager.CurrentScene == "LevelEditorStage";
    }

    private static bool TryGetEditorFinishMethod(out TowerDefenseEnum.LEVEL_FINISH_METHOD finishMethod)
    {
        // finishMethod stays WAVE whenever false is returned, so callers never see an unset value.
        finishMethod = TowerDefenseEnum.LEVEL_FINISH_METHOD.WAVE;
        if (!GodotObject.IsInstanceValid(LevelEditorInformationEditor.Instance))
        {
            return false;
        }

        if (!GodotObject.IsInstanceValid(LevelEditorInformationEditor.Instance.levelConfig))
        {
            return false;
        }

        finishMethod = LevelEditorInformationEditor.Instance.levelConfig.finishMethod;
        return true;
    }
    /// <summary>
    /// 游戏是否正在进行
    /// </summary>
    public bool IsGameRunning()
    {
        // False whenever the battle control has been freed or was never set.
        return GodotObject.IsInstanceValid(currentControl)
            && currentControl.isGameRunning;
    }
    /// <summary>
    /// 是否是无限火力模式（Ultimate Fire）
    /// </summary>
    public static bool IsUnlimitedFire() => CommandManager.Instance.debugUnlimitedFire;
    /// <summary>
    /// 创建金钱（物品掉落）
    /// </summary>
    public async void CoinCreate(Vector2 pos, int num, double height = 0, Vector2 velocity = default, double gravity = 0, bool _collect = false)
    {
        // This runs as async void: the caller gets control back at the first await and cannot
        // observe completion. The amount is split greedily into diamonds (1000), gold (50) and
        // silver (10), one coin every 0.1 s. Any remainder under 10 is not spawned. Example: 1275
        // gives 1 diamond, 5 gold and 2 silver, and 5 is dropped. Each coin's value comes from the
        // drop registry via FallingObjectItemCreate, not from num.
        Node2D characterNode = GetCharacterNode();

        while (num >= 1000)
        {
            TowerDefenseGroundItemBase coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_DIAMOND, pos, height, velocity, gravity);
            // Row 200 is forced while the coin's column is kept.
            coin.gridPos = new Vector2I(coin.gridPos.X, 200);
            // With keepGlobalTransform false, the node keeps its local transform under the
            // character node.
            coin.Reparent(characterNode, false);
            // With _collect set, each coin is collected as soon as it spawns.
            if (_collect) coin.Collection();
            num -= 1000;
            // Each coin waits 0.1 s on a SceneTree timer before the next one.
            await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
        }
        while (num >= 50)
        {
            TowerDefenseGroundItemBase coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_GOLD, pos, height, velocity, gravity);
            coin.gridPos = new Vector2I(coin.gridPos.X, 200);
            coin.Reparent(characterNode, false);
            if (_collect) coin.Collection();
            num -= 50;
            await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
        }
        while (num >= 10)
        {
            TowerDefenseGroundItemBase coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_SILVER, pos, height, velocity, gravity);
            coin.gridPos = new Vector2I(coin.gridPos.X, 200);
            coin.Reparent(characterNode, false);
            if (_collect) coin.Collection();
            num -= 10;
            await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
        }
    }
    /// <summary>
    /// 增加阳光
    /// </summary>
    public void AddSun(long num)
    {
        // Without a sun feature the change is ignored.
        TowerDefenseBattleFeatureSun feature = GetSunFeature();
        if (feature != null)
        {
            // In multiplayer, positive gains are halved but never below 1. For example 25 becomes
            // 12 and 1 stays 1. Negative values pass through unchanged.
            if (Global.Instance.isMultiplayerMode && num > 0)
            {
                num = Math.Max(1L, num / 2);
            }

            feature.AddSun(num);
        }
    }
    /// <summary>
    /// 消耗阳光
    /// </summary>
    public void UseSun(long num)
    {
        // This is ignored when the battle has no sun feature.
        TowerDefenseBattleFeatureSun feature = GetSunFeature();
        if (feature != null)
        {
            feature.UseSun(num);
        }
    }
    /// <summary>
    /// 设置阳光数量
    /// </summary>
    public void SetSun(long num)
    {
        // This is ignored when the battle has no sun feature.
        TowerDefenseBattleFeatureSun feature = GetSunFeature();
        if (feature != null)
        {
            feature.SetSun(num);
        }
    }
    /// <summary>
    /// 获取阳光数量
    /// </summary>
    public long GetSun()
    {
        TowerDefenseBattleFeatureSun feature = GetSunFeature();
        if (feature != null)
        {
            return feature.sunNum;
        }

        // -1 means there is no sun feature, which keeps it apart from a real count of zero.
        return -1;
    }
    /// <summary>
    /// 获取已通关当前章节关卡数量
    /// </summary>
    public int GetLevelChapterFinishNum(string levelListName, string chapterName)
    {
        // This returns -1 when the level list or the chapter name is missing. Otherwise it counts
        // the chapter's levels whose save entry has Key.Finish above 0. Only the first chapter
        // with a matching name is counted.
        var data = (Godot.Collections.Dictionary)ResourceManager.LEVEL_RESOURCE.Get("data");
        if (!data.ContainsKey(levelListName))
            return -1;

        var chapters = data[levelListName].AsGodotDictionary()["Chapter"].AsGodotArray();
        foreach (var chap in chapters)
        {
            var chapterDict = chap.AsGodotDictionary();
            string chapter = chapterDict["Name"].AsString();
            if (chapter != chapterName)
                continue;

            var levelArr = chapterDict["Level"].AsGodotArray();
            int finishNum = 0;
            foreach (var level in levelArr)
            {
                var levelDict = level.AsGodotDictionary();
                string levelSaveKey = levelDict["SaveKey"].AsString();

                var keyValue = GameSaveManager.Instance.GetLevelValue(levelSaveKey);
                // A missing Key dictionary or Finish value reads as 0, which counts as not
                // finished.
                if (keyValue.GetValueOrDefault("Key", new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("Finish", 0).AsInt32() > 0)
                {
                    finishNum++;
                }
            }

            return finishNum;
        }

        return -1;
    }
    /// <summary>
    /// Events run in sequence order. An exception is logged with the event's position and does not
    /// stop later events.
    /// </summary>
    public void ExecuteLevelEvent(IEnumerable<TowerDefenseLevelEventBase> eventList)
    {
        if (eventList == null) return;

        int index = 0;
        foreach (TowerDefenseLevelEventBase levelEvent in eventList)
        {
            try
            {
                if (GodotObject.IsInstanceValid(levelEvent))
                {
                    levelEvent.Execute();
                }
            }
            catch (Exception e)
            {
                GD.PushError($"[LevelEvent] Event {index} failed: {e}");
            }

            // The index also advances for invalid events, so the logged number matches the event's
            // position in the list.
            index++;
        }
    }

    /// <summary>
    /// Built-in registry events take precedence over resource events of the same name. A blank
    /// name, an unknown name, or a resource of another type gives null.
    /// </summary>
    public TowerDefenseLevelEventBase GetLevelEvent(string eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return null;
        }

        TowerDefenseLevelEventBase builtInEvent = TowerDefenseLevelEventRegistry.Create(eventName);
        if (GodotObject.IsInstanceValid(builtInEvent))
        {
            return builtInEvent;
        }

        if (!GodotObject.IsInstanceValid(ResourceManager.Instance)
            || !ResourceManager.Instance.TOWERDEFENSE_LEVEL_EVENT.TryGetValue(eventName, out Godot.Resource resource))
        {
            return null;
        }

        // A script resource is instantiated fresh. The cast yields null if the instance is not a
        // TowerDefenseLevelEventBase.
        if (resource is GDScript script)
        {
            return script.New().AsGodotObject() as TowerDefenseLevelEventBase;
        }

        if (resource is TowerDefenseLevelEventBase loadedEvent)
        {
            // Resource events are deep-duplicated, so each caller gets its own copy and the
            // registered resource stays unchanged.
            return loadedEvent.Duplicate(true) as TowerDefenseLevelEventBase;
        }

        return null;
    }
    /// <summary>
    /// 切换/设置下一关
    /// </summary>
    public TowerDefenseLevelBaseConfig SetNextLevel(string levelChoose, int chapterId, int levelId)
    {
        // Mod levels use their own selection and skip all the checks below.
        if (Global.Instance.enterLevelMode == "ModLevel")
        {
            return SelectNextModLevel();
        }

        // Chapter and level ids are zero-based indices, so negative values are rejected.
        if (string.IsNullOrEmpty(levelChoose) || chapterId < 0 || levelId < 0)
        {
            return null;
        }

        if (!TryGetNextLevelData(levelChoose, chapterId, levelId, out var nextLevel))
        {
            return null;
        }

        if (!CanOpenNextLevel(nextLevel))
        {
            return null;
        }

        var nextLevelConfig = LoadNextLevelConfig(nextLevel);
        if (nextLevelConfig == null)
        {
            return null;
        }

        // The current config is replaced and progress saved only after lookup, unlock check and
        // load all succeed. Any failure leaves the state unchanged.
        Instance.currentLevelConfig = nextLevelConfig;
        SaveNextLevelProgress(chapterId, levelId);
        return Instance.currentLevelConfig as TowerDefenseLevelConfig;
    }

    private bool TryGetNextLevelData(string levelChoose, int chapterId, int levelId, out Godot.Collections.Dictionary nextLevel)
    {
        nextLevel = null;

        // The next level is always levelId + 1 in the same chapter; this never moves into the next
        // chapter.
        var docDictionary = (Godot.Collections.Dictionary)ResourceManager.LEVEL_RESOURCE.Get("data");
        if (!docDictionary.ContainsKey(levelChoose))
            return false;

        var chapters = (Godot.Collections.Array)docDictionary[levelChoose].AsGodotDictionary()["Chapter"];
        if (chapterId >= chapters.Count)
            return false;

        var levels = (Godot.Collections.Array)chapters[chapterId].AsGodotDictionary()["Level"];
        // This fails on the chapter's last level. Example: with 10 levels, levelId 9 gives 10 >=
        // 10.
        if (levelId + 1 >= levels.Count)
            return false;

        nextLevel = levels[levelId + 1].AsGodotDictionary();
        return true;
    }

    internal TowerDefenseLevelConfig LoadNextLevelConfig(Godot.Collections.Dictionary nextLevel)
    {
        // The path for the saved current difficulty is tried first, then "Normal". An empty path
        // counts as missing, and null is returned when neither is usable.
        string levelDifficult = GameSaveManager.Instance.GetKeyValue("CurrentDifficult").AsString();
        var levelConfigs = nextLevel["Level"].AsGodotDictionary();

        if (levelConfigs.ContainsKey(levelDifficult))
        {
            string levelPath = levelConfigs[levelDifficult].AsString();
            if (levelPath != "")
                return GD.Load<TowerDefenseLevelConfig>(levelPath);
        }

        if (levelConfigs.ContainsKey("Normal"))
        {
            string levelPath = levelConfigs["Normal"].AsString();
            if (levelPath != "")
                return GD.Load<TowerDefenseLevelConfig>(levelPath);
        }

        return null;
    }

    internal bool CanOpenNextLevel(Godot.Collections.Dictionary nextLevel)
    {
        // The literal "Lock" keeps a level closed. An empty key means it is always open. Any other
        // key names a level whose save entry must show Finish above 0.
        if (nextLevel["OpenKey"].AsString() == "Lock")
            return false;

        if (nextLevel["OpenKey"].AsString() != "")
        {
            var levelValue = GameSaveManager.Instance.GetLevelValue(nextLevel["OpenKey"].AsString());
            int finish = levelValue.GetValueOrDefault("Key", new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("Finish", 0).AsInt32();
            if (finish <= 0)
                return false;
        }

        return true;
    }

    private void SaveNextLevelProgress(int chapterId, int levelId)
    {
        // Both values store levelId + 1, the next level's index. The save key uses a one-based
        // chapter number. Example: chapterId 0, levelId 3 writes AdventureChapter1Index = 4 and
        // sets currentLevelId to 4, then saves at once.
        Global.Instance.currentLevelId = levelId + 1;
        GameSaveManager.Instance.SetKeyValue($"AdventureChapter{chapterId + 1}Index", levelId + 1);
        GameSaveManager.Instance.Save();
    }
    /// <summary>
    /// 获取关卡控制器，这里主要指主防御塔场景，比如定点，获取资金，设置选卡
    /// </summary>
    public TowerDefenseInGameLevelControl GetLevelControl()
    {
        // Null when there is no valid battle control.
        if (!GodotObject.IsInstanceValid(currentControl))
        {
            return null;
        }

        return currentControl.levelControl;
    }
    /// <summary>
    /// 播放提示，这里是指顶部黄色标题变色
    /// </summary>
    public void TipsPlay(string text, double duration = 2)
    {
        // In multiplayer the tip goes through the battle control instead of the level control.
        if (Global.Instance.isMultiplayerMode
            && GodotObject.IsInstanceValid(currentControl))
        {
            currentControl.TipsPlay(text, duration);
            return;
        }

        GetLevelControl().TipsPlay(text, duration);
    }
    /// <summary>
    /// 获取关卡使用的选卡类型
    /// </summary>
    public GeneralEnum.HOMEWORLD GetLevelHomeworld()
    {
        // NOONE when there is no level control or it has no config.
        TowerDefenseInGameLevelControl levelControl = GetLevelControl();
        if (levelControl == null || levelControl.config == null)
        {
            return GeneralEnum.HOMEWORLD.NOONE;
        }

        return levelControl.config.homeWorld;
    }

    public static double GetMapAttackDpsLifestealRatio()
    {
        // A ratio of 0 with no valid map config makes lifesteal heal nothing.
        TowerDefenseMapConfig mapConfig = GetActiveMapConfig();
        return GodotObject.IsInstanceValid(mapConfig)
            ? mapConfig.GetAttackDpsLifestealRatio()
            : 0.0;
    }

    public static double ApplyMapAttackDpsLifesteal(TowerDefenseCharacter attacker, double damage)
    {
        // This heals the attacker by damage times the map ratio and returns the amount healed. An
        // attacker without a valid instance, or non-finite or non-positive damage, gives 0.
        if (!GodotObject.IsInstanceValid(attacker?.instance)
            || !double.IsFinite(damage)
            || damage <= 0.0)
        {
            return 0.0;
        }

        // Example: 40 damage at ratio 0.25 adds 10 hitpoints. A non-finite or non-positive product
        // is rejected, which also covers a zero ratio.
        double healing = damage * GetMapAttackDpsLifestealRatio();
        if (!double.IsFinite(healing) || healing <= 0.0)
        {
            return 0.0;
        }

        double oldHitpoints = attacker.instance.hitpoints;
        attacker.instance.hitpoints += healing;

        // Only plants get the body refresh, and it receives the hitpoints from before the heal.
        if (attacker is TowerDefensePlant)
        {
            attacker.instance.RefreshAfterBodyHealing(oldHitpoints);
        }

        // The health display is marked dirty only when its component exists and is not released.
        if (attacker.showHealthComponent?.IsReleased == false)
        {
            attacker.showHealthComponent.MarkDirty();
        }

        return healing;
    }

    public static void ApplyMapCharacterRules(TowerDefenseCharacter character)
    {
        if (!GodotObject.IsInstanceValid(character))
        {
            return;
        }

        // Without a valid map config, characters keep their rules unchanged.
        TowerDefenseMapConfig mapConfig = GetActiveMapConfig();
        if (GodotObject.IsInstanceValid(mapConfig))
        {
            mapConfig.ApplyCharacterRules(character);
        }
    }

    public static double GetMapZombieColumnSpeedMultiplier(int gridX)
    {
        // 1.0 is the neutral multiplier when no map config is active.
        TowerDefenseMapConfig mapConfig = GetActiveMapConfig();
        return GodotObject.IsInstanceValid(mapConfig)
            ? mapConfig.GetZombieColumnSpeedMultiplier(gridX)
            : 1.0;
    }
    /// <summary>
    /// 获取当前场景地图实例
    /// </summary>
    public TowerDefenseMap GetCurrentMap()
    {
        // This delegates to GetMapCurrentMap.
        return GetMapCurrentMap();
    }
    /// <summary>
    /// 根据地图资源名获取地图配置
    /// </summary>
    public TowerDefenseMapConfig GetMapConfig(string mapName)
    {
        // Null for a blank name, a missing ResourceManager, an unknown or freed entry, or a
        // resource that is not a TowerDefenseMapConfig.
        if (string.IsNullOrWhiteSpace(mapName)
            || ResourceManager.Instance == null
            || !ResourceManager.Instance.MAPS.TryGetValue(mapName, out Godot.Resource resource)
            || !GodotObject.IsInstanceValid(resource))
        {
            return null;
        }

        return resource as TowerDefenseMapConfig;
    }
    /// <summary>
    /// 切换地图，注意地图大小随切换地图改变
    /// </summary>
    public void MapChange(string map, double duration = 0, double delay = 0)
    {
        // Nothing happens when the map feature or the named config is missing.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature))
        {
            TowerDefenseMapConfig mapConfig = GetMapConfig(map);
            if (GodotObject.IsInstanceValid(mapConfig))
            {
                feature.MapChange(mapConfig, duration, delay);
            }
        }
    }
    /// <summary>
    /// 获取当前地图是否为夜间
    /// </summary>
    public static bool GetMapIsNight()
    {
        // False unless the feature and its config are both valid and the config is marked as
        // night.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        return GodotObject.IsInstanceValid(feature)
               && GodotObject.IsInstanceValid(feature.config)
               && feature.config.isNight;
    }

    public void MapDayNightSwitch(double duration = 2, double _switchTimer = 100, double returnDuration = 2)
    {
        // The call is forwarded unchanged and ignored when there is no map feature.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature))
        {
            feature.MapDayNightSwitch(duration, _switchTimer, returnDuration);
        }
    }
    /// <summary>
    /// 获取地图行列数
    /// </summary>
    public Vector2I GetMapGridNum()
    {
        // A fixed fallback size is returned when the feature or its config is missing.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature) && GodotObject.IsInstanceValid(feature.config))
        {
            return feature.config.gridNum;
        }

        return new Vector2I(25, 25);
    }
    /// <summary>
    /// 获取地图每格大小
    /// </summary>
    public Vector2 GetMapGridSize()
    {
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature)
            && GodotObject.IsInstanceValid(feature.config)
            && GodotObject.IsInstanceValid(feature.mapControl))
        {
            // The config's cell size is scaled by the map control's global scale to give screen
            // units. Example: (80,98) at scale 0.5 gives (40,49).
            return feature.config.gridSize * feature.mapControl.GlobalScale;
        }

        return new Vector2(80, 98);
    }
    /// <summary>
    /// 获取地图起始坐标
    /// </summary>
    public Vector2 GetMapGridBeginPos()
    {
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature)
            && GodotObject.IsInstanceValid(feature.config)
            && GodotObject.IsInstanceValid(feature.mapControl))
        {
            // The origin is scaled first and then offset by the control's global position.
            // Example: begin (10,20), scale 2, position (100,50) gives (120,90).
            return feature.config.gridBeginPos * feature.mapControl.GlobalScale + feature.mapControl.GlobalPosition;
        }

        return Vector2.Zero;
    }

    public double GetMapPlantOffset()
    {
        // A fixed fallback offset is used when the feature or its config is missing.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature) && GodotObject.IsInstanceValid(feature.config))
        {
            return feature.config.plantOffset;
        }

        return 50;
    }
    /// <summary>
    /// 屏幕位置转地图行列数
    /// </summary>
    public Vector2I GetMapGridPos(Vector2 pos)
    {
        // This uses the cached gridBeginPos and gridSize fields and does not check bounds. Floor
        // and then +1 give a one-based cell. Example: begin (100,80), size (80,98), pos (250,300)
        // gives (2,3). Points left of or above the origin give 0 or less.
        Vector2 result = ((pos - gridBeginPos) / gridSize).Floor();
        return new Vector2I((int)result.X, (int)result.Y) + Vector2I.One;
    }
    /// <summary>
    /// 地图行列数转屏幕位置
    /// </summary>
    public Vector2 GetMapCellPos(Vector2I gridPos)
    {
        // This is the inverse of GetMapGridPos and returns the cell's top-left corner. Example:
        // (2,3) with the values above gives (180,276).
        gridPos -= Vector2I.One;
        return gridBeginPos + new Vector2(gridPos.X, gridPos.Y) * gridSize;
    }
    /// <summary>
    /// 获取地图行列中心点
    /// </summary>
    public Vector2 GetMapCellPosCenter(Vector2I gridPos)
    {
        gridPos -= Vector2I.One;
        // Half of GetMapGridSize() is added, which is the feature-derived size, not the gridSize
        // field.
        return (gridBeginPos + new Vector2(gridPos.X, gridPos.Y) * gridSize) + (GetMapGridSize() / 2);
    }
    /// <summary>
    /// 行列数是否在地图范围内，可能存在菜单栏遮挡行列等特殊情况
    /// </summary>
    public bool CheckMapGridPosIn(Vector2I gridPos)
    {
        // Both axes are inclusive from 1 to gridNum.
        if (gridPos.X < 1 || gridPos.Y < 1
            || gridPos.X > gridNum.X || gridPos.Y > gridNum.Y)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// 获取地图指定行列的格子
    /// </summary>
    public static TowerDefenseCellInstance GetMapCell(Vector2I gridPos)
    {
        // Null when there is no map feature. Otherwise the lookup is left to the feature's plant
        // grid.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        return GodotObject.IsInstanceValid(feature)
            ? feature.GetPlantGridCell(gridPos)
            : null;
    }
    /// <summary>
    /// 改变网格类型
    /// </summary>
    public void SetMapGridType(TowerDefenseCellConfig cellConfig)
    {
        // Ignored when there is no map feature.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature))
        {
            feature.SetGridType(cellConfig);
        }
    }
    /// <summary>
    /// 设置行是否能被放置
    /// </summary>
    public void SetMapLineUse(int line, bool use)
    {
        // Ignored when there is no map feature.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature))
        {
            feature.SetLineUse(line, use);
        }
    }
    /// <summary>
    /// 获取行是否被禁止放置
    /// </summary>
    public bool GetMapLineUse(int line)
    {
        Godot.Collections.Array<bool> lines = GetMapLineUseArr();
        // Index 0 is excluded, so the array is read one-based. An out-of-range line reads as
        // false.
        return line > 0 && line < lines.Count && lines[line];
    }
    /// <summary>
    /// 获取地图网格起始位置左边界
    /// </summary>
    public double GetMapGroundLeft()
    {
        return gridBeginPos.X;
    }
    /// <summary>
    /// 获取地图网格起始位置右边界
    /// </summary>
    public double GetMapGroundRight()
    {
        // Example: begin X 100, 9 columns of width 80 gives 820.
        return gridBeginPos.X + gridNum.X * gridSize.X;
    }
    /// <summary>
    /// 获取地图网格起始位置上边界
    /// </summary>
    public double GetMapGroundUp()
    {
        return gridBeginPos.Y;
    }
    /// <summary>
    /// 获取地图网格起始位置下边界
    /// </summary>
    public double GetMapGroundDown()
    {
        // The bottom edge is the top plus rows times row height.
        return gridBeginPos.Y + gridNum.Y * gridSize.Y;
    }
    /// <summary>
    /// 屏幕位置转地图行列数，需要处理凸起地面范围
    /// </summary>
    public Vector2I GetMapGridPosFromMouse(Vector2 pos)
    {
        // The column is zero-based, while a match returns a one-based cell. When no row
        // matches, the result keeps the raw zero-based column with Y set to -1.
        int column = (int)Mathf.Floor((pos.X - gridBeginPos.X) / gridSize.X);
        // offsetX is the cursor's fraction across its column, from 0 to below 1, and is used to
        // sample each cell's ground curve. Example: X 250, begin 100, width 80 gives column 1 and
        // offsetX 0.875.
        double offsetX = (pos.X - (gridBeginPos.X + column * gridSize.X)) / gridSize.X;

        Godot.Collections.Array<Godot.Collections.Array> lines = GetMapPlantGrid();
        if (lines.Count == 0)
        {
            return new Vector2I(column, -1);
        }

        // Rows are scanned top to bottom and the first matching band wins, so where raised bands
        // overlap, the upper row is chosen.
        for (int i = 0; i < gridNum.Y; i++)
        {
            Vector2I grid = new Vector2I(column, i) + Vector2I.One;
            // The plant grid is indexed [column][row] with one-based indices. Out-of-range cells
            // and columns beyond the array are skipped.
            if (grid.X >= 1 && grid.Y >= 1
                && grid.X <= gridNum.X && grid.Y <= gridNum.Y
                && lines.Count > grid.X)
            {
                Variant element = lines[grid.X][grid.Y];
                // Empty grid slots are Nil and have no ground curve, so they cannot match.
                if (element.VariantType == Variant.Type.Nil)
                {
                    continue;
                }

                var cell = element.AsGodotObject() as TowerDefenseCellInstance;
                if (GodotObject.IsInstanceValid(cell))
                {
                    int addY = 0;
                    CurveTexture curveTexture = cell.groundHeightCurve;
                    if (GodotObject.IsInstanceValid(curveTexture))
                    {
                        Curve curve = curveTexture.Curve;
                        if (curve != null)
                        {
                            // The curve value is truncated to an int and raises that cell's band
                            // by that many pixels.
                            addY = (int)curve.Sample((float)offsetX);
                        }
                    }

                    // Example: row i = 2, begin Y 80, row height 98, addY 10 gives a band from 266
                    // up to, but not including, 354.
                    float upY = gridBeginPos.Y + i * gridSize.Y - addY;
                    float downY = gridBeginPos.Y + (i + 1) * gridSize.Y - addY;
                    if (pos.Y >= upY && pos.Y < downY)
                    {
                        return grid;
                    }
                }
            }
        }

        return new Vector2I(column, -1);
    }
    /// <summary>
    /// 获取内部控件
    /// </summary>
    public TowerDefenseMapControl GetMapControl()
    {
        // Null when there is no map feature.
        TowerDefenseBattleFeatureMap feature = GetMapFeature();
        if (GodotObject.IsInstanceValid(feature))
        {
            return feature.mapControl;
        }

        return null;
    }
}
