using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The player's save: per local user the coin balance and sections ("Feature", "Key", "Level",
/// "TowerDefensePacket", "LevelProgress") plus values such as the zen garden; and the game
/// settings ("Config"). Kept as one JSON file in user://.
/// </summary>
public partial class GameSaveManager : Node
{
    public static GameSaveManager Instance { get; private set; }

    private const string SavePath = "user://save.json";
    private const string LocalUser = "Player";
    private readonly Dictionary<string, Dictionary<string, Variant>> _users = new();
    private Godot.Collections.Dictionary _config = new();
    private string _current = "";
    private bool _loaded;

    public override void _EnterTree()
    {
        Instance = this;
        EnsureLoaded();
    }

    public void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        Load();
        // With no user in the save, the save starts with one local user.
        if (_users.Count == 0) GetUserDictionary(_current = LocalUser);
    }

    private void Load()
    {
        if (!Godot.FileAccess.FileExists(SavePath)) return;
        var data = Json.ParseString(Godot.FileAccess.GetFileAsString(SavePath));
        if (data.VariantType != Variant.Type.Dictionary)
        {
            GD.PushError($"[Save] {SavePath} is not a JSON object; starting with an empty save.");
            return;
        }
        var root = data.AsGodotDictionary();
        _current = root.GetValueOrDefault("Current", "").AsString();
        _config = root.GetValueOrDefault("Config", new Godot.Collections.Dictionary()).AsGodotDictionary();
        foreach (var (name, values) in root.GetValueOrDefault("Users", new Godot.Collections.Dictionary()).AsGodotDictionary())
        {
            var user = new Dictionary<string, Variant>();
            foreach (var (key, value) in values.AsGodotDictionary())
                user[key.AsString()] = value;
            _users[name.AsString()] = user;
        }
    }

    public string GetUserCurrent() => _current;

    public Dictionary<string, Variant> GetUserDictionary(string user)
    {
        if (!_users.TryGetValue(user, out var values))
            _users[user] = values = new Dictionary<string, Variant>();
        return values;
    }

    private Godot.Collections.Dictionary Section(string name)
    {
        var user = GetUserDictionary(_current);
        if (!user.TryGetValue(name, out var value) || value.VariantType != Variant.Type.Dictionary)
            user[name] = value = new Godot.Collections.Dictionary();
        return value.AsGodotDictionary();
    }

    public Variant GetConfigValue(string key) => _config.GetValueOrDefault(key);

    /// <summary>
    /// An unlocked feature or packet slot reads above zero; a stored true reads as 1.
    /// </summary>
    public int GetFeatureValue(string key) => Section("Feature").GetValueOrDefault(key, 0).AsInt32();

    public void SetFeatureValue(string key, Variant value) => Section("Feature")[key] = value;

    public Variant GetKeyValue(string key) => Section("Key").GetValueOrDefault(key);

    public void SetKeyValue(string key, Variant value) => Section("Key")[key] = value;

    public Godot.Collections.Dictionary GetLevelValue(string levelSaveKey) =>
        Section("Level").GetValueOrDefault(levelSaveKey, new Godot.Collections.Dictionary()).AsGodotDictionary();

    public void SetLevelValue(string levelSaveKey, Godot.Collections.Dictionary value) => Section("Level")[levelSaveKey] = value;

    public Godot.Collections.Dictionary GetTowerDefensePacketValue(string packetName) =>
        Section("TowerDefensePacket").GetValueOrDefault(packetName, new Godot.Collections.Dictionary()).AsGodotDictionary();

    public void SetTowerDefensePacketValue(string packetName, Godot.Collections.Dictionary value) =>
        Section("TowerDefensePacket")[packetName] = value;

    /// <summary>
    /// Drops the saved mid-battle progress of a level; mod levels are kept apart by their identity.
    /// </summary>
    public void DeleteLevelProgress(string levelName, ValriLioLevelIdentity modLevel)
    {
        if (Section("LevelProgress").Remove(LevelProgressKey(levelName, modLevel)))
            Save();
    }

    /// <summary>
    /// Gives the current user a value table and the save folder, so a value save needs no setup.
    /// </summary>
    public void PrepareUserValueSave()
    {
        GetUserDictionary(_current);
        Directory.CreateDirectory(Path.GetDirectoryName(ProjectSettings.GlobalizePath(SavePath)));
    }

    /// <summary>
    /// Loads the saved coin balance into the battle's coin bank.
    /// </summary>
    public void SyncCoinBankFromSave()
    {
        var manager = TowerDefenseManager.Instance;
        if (!IsInstanceValid(manager) || !IsInstanceValid(manager.coinBank)) return;
        manager.coinBank.num = GetUserDictionary(_current).TryGetValue("Coin", out var coins) ? coins.AsInt64() : 0;
    }

    public void Save()
    {
        var manager = TowerDefenseManager.Instance;
        if (IsInstanceValid(manager) && IsInstanceValid(manager.coinBank))
            GetUserDictionary(_current)["Coin"] = manager.GetCoin();
        using var file = Godot.FileAccess.Open(SavePath, Godot.FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PushError($"[Save] cannot write {SavePath}: {Godot.FileAccess.GetOpenError()}");
            return;
        }
        file.StoreString(Serialize());
    }

    /// <summary>
    /// Stores one user value together with the coin balance it was computed with, written as one
    /// file. On a failed write both are put back and the result is false.
    /// </summary>
    public async Task<bool> TrySaveUserValueAsync(string user, string key, string value, long coins)
    {
        if (user != _current) return false;
        var values = GetUserDictionary(user);
        bool hadValue = values.TryGetValue(key, out var oldValue);
        bool hadCoins = values.TryGetValue("Coin", out var oldCoins);
        values[key] = value;
        values["Coin"] = coins;
        string text = Serialize();
        try
        {
            string path = ProjectSettings.GlobalizePath(SavePath);
            // Written beside the save and moved over it, so a failed write never leaves half a file.
            await File.WriteAllTextAsync(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GD.PushError($"[Save] {key} not saved: {exception.Message}");
            if (hadValue) values[key] = oldValue; else values.Remove(key);
            if (hadCoins) values["Coin"] = oldCoins; else values.Remove("Coin");
            return false;
        }
        SyncCoinBankFromSave();
        return true;
    }

    private string Serialize()
    {
        var users = new Godot.Collections.Dictionary();
        foreach (var (name, values) in _users)
        {
            var user = new Godot.Collections.Dictionary();
            foreach (var (key, value) in values)
                user[key] = value;
            users[name] = user;
        }
        return Json.Stringify(new Godot.Collections.Dictionary { ["Current"] = _current, ["Config"] = _config, ["Users"] = users }, "\t");
    }
}
