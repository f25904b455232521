using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Sends the level's zombie waves. The next wave comes when its timer runs out or when the
/// zombies still standing hold less than half of the wave's hit points.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureWave : TowerDefenseBattleFeature
{
    public static TowerDefenseBattleFeatureWave Instance { get; private set; }

    public bool isSurvival;
    public int currentWave;
    public double waveInterval = 25;
    public double currentHpPoint;
    public double currentHpPointTotal;

    private Godot.Collections.Array _waveList = new();
    private readonly List<TowerDefenseCharacter> _waveCharacters = new();
    private readonly HashSet<int> _pendingSpawnOperations = new();
    private int _nextSpawnOperationId;
    private double _waveTimer;

    /// <summary>Every wave has been sent and no spawn is still on its way.</summary>
    public bool IsFinished => !isSurvival && currentWave >= _waveList.Count && _pendingSpawnOperations.Count == 0;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        Instance = this;
        isSurvival = data.GetValueOrDefault("Survival", false).AsBool();
        waveInterval = data.GetValueOrDefault("Interval", 25.0).AsDouble();
        _waveList = data.GetValueOrDefault("WaveList", new Godot.Collections.Array()).AsGodotArray();
        _waveTimer = data.GetValueOrDefault("BeginCol", 20.0).AsDouble();
    }

    public override void Destroy()
    {
        if (Instance == this) Instance = null;
        base.Destroy();
    }

    public override void Process(double delta)
    {
        if (!IsLifetimeActive || !TowerDefenseManager.HasGameplayAuthority) return;
        RunBeginLevelEvents();
        if (currentWave >= _waveList.Count) return;
        currentHpPoint = 0;
        _waveCharacters.RemoveAll(c => !IsInstanceValid(c) || c.die || c.isDestroy);
        foreach (var character in _waveCharacters) currentHpPoint += character.GetTotalHitPoint();
        _waveTimer -= delta;
        if (_waveTimer > 0 && (currentHpPointTotal <= 0 || currentHpPoint > currentHpPointTotal * 0.5)) return;
        var state = new ValriLioWaveState(currentWave + 1, 0, false, currentWave + 1 == _waveList.Count);
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.WaveReady, state);
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.WaveBegin, state);
        SpawnWave(_waveList[currentWave].AsGodotArray());
        currentWave++;
        RunLevelEvents(currentWave);
        if (Global.IsMultiplayerMode) MultiPlayerManager.Instance.SendFeatureState("Wave", SyncSerialize());
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.WaveSpawnCompleted, state);
        _waveTimer = waveInterval;
    }

    private void SpawnWave(Godot.Collections.Array zombieNames)
    {
        currentHpPoint = currentHpPointTotal = 0;
        _waveCharacters.Clear();
        var manager = TowerDefenseManager.Instance;
        Vector2I gridNum = manager.GetMapGridNum();
        var entries = new List<ValriLioReinforcement>();
        foreach (Variant name in zombieNames)
        {
            entries.Add(new(name.AsString(), PickLane(GD.RandRange(1, gridNum.Y), gridNum.Y, manager.GetMapLineUse)));
        }
        // Mods may change who comes on which line in this wave.
        foreach (var entry in ValriLioExtensions.Modify(ValriLioLifecyclePoints.Reinforcements, new(currentWave + 1, entries)).Entries)
            for (int i = 0; i < entry.Count; i++)
                SpawnZombie(entry.ContentKey, new Vector2I(gridNum.X + 1, entry.Lane), null);
    }

    /// <summary>The first usable lane from line on, wrapping past the last; line itself when none is usable.</summary>
    public static int PickLane(int line, int lineCount, System.Func<int, bool> usable)
    {
        for (int i = 0; i < lineCount; i++)
        {
            int lane = 1 + (line - 1 + i) % lineCount;
            if (usable(lane)) return lane;
        }
        return line;
    }

    private TowerDefenseCharacter SpawnZombie(string name, Vector2I gridPos, TowerDefenseCharacterOverride override_)
    {
        var manager = TowerDefenseManager.Instance;
        var characterNode = TowerDefenseManager.GetCharacterNode();
        if (!IsInstanceValid(characterNode) || TowerDefenseManager.GetChacraterScene(name) == null) return null;
        var zombie = manager.CreateCharacter(name, gridPos);
        if (override_ != null) zombie.@override = override_;
        zombie.SetLogicalGlobalPosition(TowerDefenseManager.GetMapCellPlantPos(gridPos));
        characterNode.AddChild(zombie);
        (zombie as TowerDefenseZombie)?.WalkReady();
        AddSpawnCharacter(zombie);
        TowerDefenseManager.PublishSpawnedCharacter(name, zombie, true, 0, true);
        return zombie;
    }

    /// <summary>
    /// Counts a character towards the current wave's hit points.
    /// </summary>
    public void AddSpawnCharacter(TowerDefenseCharacter character)
    {
        if (!IsInstanceValid(character) || _waveCharacters.Contains(character)) return;
        _waveCharacters.Add(character);
        double hitPoint = character.GetTotalHitPoint();
        currentHpPointTotal += hitPoint;
        currentHpPoint += hitPoint;
    }

    /// <summary>
    /// Spawns num zombies picked from names on random cells of spawnPos (x1, y1, x2, y2), each
    /// after a random delay between delay.X and delay.Y seconds when those are not negative.
    /// spawnType "Bungi" drops them in by bungee.
    /// </summary>
    public async void GridSpawnZombie(Godot.Collections.Array names, int num, Vector2 delay, TowerDefenseCharacterOverride override_, Vector4I spawnPos, string spawnType)
    {
        if (names == null || names.Count == 0) return;
        int operation = BeginPendingSpawnOperation();
        for (int i = 0; i < num; i++)
        {
            if (delay.X >= 0 && delay.Y >= 0)
                await control.ToSignal(control.GetTree().CreateTimer(GD.RandRange(delay.X, delay.Y), false), SceneTreeTimer.SignalName.Timeout);
            if (!IsPendingSpawnOperationCurrent(operation)) return;
            var cell = new Vector2I(GD.RandRange(spawnPos.X, spawnPos.Z), GD.RandRange(spawnPos.Y, spawnPos.W));
            string name = names.PickRandom().AsString();
            // "Bungi" zombies are dropped in by a bungee; any other type appears on the cell.
            if (spawnType == "Bungi") TowerDefenseManager.Instance.BungiSpawn(name, cell, override_, false, operation);
            else SpawnZombie(name, cell, override_);
        }
        CompletePendingSpawnOperation(operation);
    }

    public int BeginPendingSpawnOperation()
    {
        int id = ++_nextSpawnOperationId;
        _pendingSpawnOperations.Add(id);
        return id;
    }

    public void CompletePendingSpawnOperation(int operationId) => _pendingSpawnOperations.Remove(operationId);

    public bool IsPendingSpawnOperationCurrent(int operationId) => IsLifetimeActive && _pendingSpawnOperations.Contains(operationId);

    public override Godot.Collections.Dictionary SaveFeature() => new() { ["CurrentWave"] = currentWave, ["WaveTimer"] = _waveTimer };

    public override void LoadFeature(Godot.Collections.Dictionary data, TowerDefenseLevelSaveConfigCSharp owner)
    {
        currentWave = data.GetValueOrDefault("CurrentWave", 0).AsInt32();
        _waveTimer = data.GetValueOrDefault("WaveTimer", waveInterval).AsDouble();
        // The restored battle ran its opening events before it was left.
        _beginLevelEventsRun = true;
    }
}
