using System;
using System.Collections.Generic;
using Godot;
using static TowerDefenseEnum;

/// <summary>
/// A battle's progress as the save holds it ("LevelProgress"), and the restore of it; its report
/// warns of what could not be restored.
/// </summary>
public sealed class TowerDefenseLevelSaveConfigCSharp
{
    public sealed class Report
    {
        public void Record(string category, string message, int count)
        {
            GD.PushWarning($"[Restore] {category}: {message} ({count})");
        }

        /// <summary>
        /// Runs one restore step; a failure is recorded and the restore goes on.
        /// </summary>
        public void Try(string category, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Record(category, exception.Message, 1);
            }
        }
    }

    public readonly Report RestoreReport = new();

    /// <summary>
    /// "Time" (the battle's run time), "Feature" (feature name to its SaveFeature), "Map" (SaveMapBase),
    /// "Character" (one record per character) and "Bullet" (ExportBulletFieldSave).
    /// </summary>
    public Godot.Collections.Dictionary data = new();

    /// <summary>
    /// Takes the progress of a running battle.
    /// </summary>
    public static TowerDefenseLevelSaveConfigCSharp Capture(TowerDefenseControlNew control)
    {
        // Characters held by another node (carried, attached) are rebuilt by their holder.
        var saved = TowerDefenseManager.Instance.characterRegistry.GetCleanCharactersList().FindAll(character =>
            character.GetParent() == control.characterNode && !character.isDestroy && !character.die && character.HasValidRuntimeConfiguration);
        // A generated name ("@Name@2") cannot be set again, so it is made settable before anything
        // that refers to a character by name (bullets, other characters, the map) is written.
        foreach (var character in saved)
        {
            string name = character.Name.ToString().ValidateNodeName();
            if (name != character.Name.ToString()) character.Name = name;
        }
        var features = new Godot.Collections.Dictionary();
        foreach (var (featureName, feature) in control.featureDictionary)
            features[featureName] = feature.SaveFeature();
        var characters = new Godot.Collections.Array();
        foreach (var character in saved)
            characters.Add(CaptureCharacter(character));
        var map = TowerDefenseManager.GetActiveMapNode();
        var bullets = BulletField.Instance;
        return new TowerDefenseLevelSaveConfigCSharp
        {
            data = new Godot.Collections.Dictionary
            {
                ["Time"] = control.runGameTime,
                ["Feature"] = features,
                ["Map"] = map != null ? map.SaveMapBase() : new Godot.Collections.Dictionary(),
                ["Character"] = characters,
                ["Bullet"] = GodotObject.IsInstanceValid(bullets) ? bullets.ExportBulletFieldSave() : new Godot.Collections.Array<Godot.Collections.Dictionary>(),
            },
        };
    }

    private static Godot.Collections.Dictionary CaptureCharacter(TowerDefenseCharacter character)
    {
        var armor = new Godot.Collections.Dictionary();
        foreach (var piece in character.instance.armorList)
            if (!piece.isRemove) armor[piece.ArmorName] = piece.hitPoints;
        var body = GodotObject.IsInstanceValid(character.transformPoint) ? character.transformPoint : (Node2D)character;
        return new Godot.Collections.Dictionary
        {
            ["packet"] = GodotObject.IsInstanceValid(character.packet) ? character.packet.saveKey : "",
            ["packetOverride"] = character.packet?._override?.Export() ?? new Godot.Collections.Dictionary(),
            ["character"] = character.name,
            ["node"] = character.Name,
            ["gridPos"] = character.gridPos,
            ["inCell"] = GodotObject.IsInstanceValid(character.cell),
            ["position"] = character.Position,
            ["groundHeight"] = character.groundHeight,
            ["hitpointScale"] = character.instance.hitpointScale,
            ["scale"] = body.Scale.Abs(),
            ["hitpoints"] = character.instance.hitpoints,
            ["armor"] = armor,
            ["camp"] = (int)character.camp,
            // Single-player progress: an owned character belongs to the local account.
            ["owned"] = character.HasEconomyOwner,
            ["state"] = character.StateMachine?.CurrentState ?? "",
            ["variant"] = character.ExportVariantSave(),
        };
    }

    /// <summary>
    /// Brings the saved features, characters, bullets and map back into a battle whose features
    /// are initialised; each failure goes to the report and the restore goes on.
    /// </summary>
    public void Restore(TowerDefenseControlNew control)
    {
        var features = data.GetValueOrDefault("Feature", new Godot.Collections.Dictionary()).AsGodotDictionary();
        foreach (var (name, feature) in control.featureDictionary)
            if (features.TryGetValue(name, out var saved))
                RestoreReport.Try("Feature", () => feature.LoadFeature(saved.AsGodotDictionary(), this));
        control.runGameTime = data.GetValueOrDefault("Time", 0.0).AsDouble();

        var restored = new List<TowerDefenseCharacter>();
        foreach (var record in data.GetValueOrDefault("Character", new Godot.Collections.Array()).AsGodotArray())
            RestoreReport.Try("Character", () => RestoreCharacter(record.AsGodotDictionary(), control.characterNode, restored));

        var bullets = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        foreach (var bullet in data.GetValueOrDefault("Bullet", new Godot.Collections.Array()).AsGodotArray())
            bullets.Add(bullet.AsGodotDictionary());
        if (bullets.Count > 0)
            RestoreReport.Try("Projectile", () => BulletField.EnsureMountedOnCharacterNode()?.ImportBulletFieldSave(bullets, this));

        // The map finds its characters (a ghost's hosts) by node name, so it comes after them.
        var map = TowerDefenseManager.GetActiveMapNode();
        if (map != null)
            RestoreReport.Try("Map", () => map.LoadMapBase(data.GetValueOrDefault("Map", new Godot.Collections.Dictionary()).AsGodotDictionary()));

        foreach (var character in restored)
        {
            RestoreReport.Try("Character", character.FinalizeProgressRestore);
            character.IsProgressRestoreInFlight = false;
            // Bound for the mods now, as a restored character (its _Ready skipped it while in flight).
            DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.Ready(character, true);
        }
    }

    /// <summary>
    /// Re-creates a character from its packet (or by name when it had none) at its place, then
    /// puts back its hit points, armour, camp, state and its own save. Once in the battle it is in
    /// restored, so it is finalised even when a later step fails.
    /// </summary>
    private void RestoreCharacter(Godot.Collections.Dictionary record, Node2D characterNode, List<TowerDefenseCharacter> restored)
    {
        Variant V(string key) => record.GetValueOrDefault(key, default(Variant));
        string packetKey = V("packet").AsString();
        var gridPos = V("gridPos").AsVector2I();
        var position = V("position").AsVector2();
        double groundHeight = V("groundHeight").AsDouble();
        TowerDefenseCharacter character;
        if (!string.IsNullOrEmpty(packetKey))
        {
            var packet = TowerDefenseManager.GetPacketConfig(packetKey);
            var packetOverride = V("packetOverride").AsGodotDictionary();
            if (packet != null && packetOverride.Count > 0)
            {
                packet._override = new TowerDefensePacketOverride();
                packet._override.Init(packetOverride);
            }
            character = packet?.Create(V("owned").AsBool() ? TowerDefenseManager.Instance.GetLocalSunAccountId() : default, position, gridPos, groundHeight);
        }
        else
        {
            character = TowerDefenseManager.Instance.CreateCharacter(V("character").AsString(), gridPos);
            character.Position = position;
            character.groundHeight = groundHeight;
        }
        if (!GodotObject.IsInstanceValid(character))
        {
            RestoreReport.Record("Character", $"Skipped unavailable character '{packetKey}{V("character").AsString()}'.", 1);
            return;
        }

        var cell = TowerDefenseManager.GetMapCell(gridPos);
        if (V("inCell").AsBool() && GodotObject.IsInstanceValid(cell))
        {
            character.cell = cell;
            cell.AddCharacter(character);
        }
        // Bullets and other characters' saves find it again by this name.
        character.Name = V("node").AsString();
        character.PrepareForProgressRestore();
        characterNode.AddChild(character);
        restored.Add(character);

        character.SetHitpointAndScale(V("hitpointScale").AsDouble(), V("scale").AsVector2());
        character.instance.hitpoints = V("hitpoints").AsDouble();
        var armor = V("armor").AsGodotDictionary();
        foreach (var piece in character.instance.armorList)
        {
            if (piece.isRemove) continue;
            if (armor.TryGetValue(piece.ArmorName, out var hitPoints)) piece.hitPoints = hitPoints.AsDouble();
            else character.instance.ArmorDelete(piece.ArmorName);
        }
        TowerDefenseCharacter.ApplySpawnCampWhenReady(character, (CHARACTER_CAMP)V("camp").AsInt32());
        var variant = V("variant").AsGodotDictionary();
        if (variant.Count > 0 || character.ImportVariantSaveWhenEmpty())
            character.ImportVariantSave(variant);
        // The state is entered with the character's own data loaded (a cast reads it).
        var state = character.StateMachine?.GetStateById(V("state").AsString());
        if (state != null && state != character.StateMachine.CurrentStateHandle)
            character.StateMachine.ChangeState(state);
    }
}
