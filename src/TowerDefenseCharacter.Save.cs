using Godot;

// Save and network state hooks: the base character carries its hitpoints, camp and buffs
// (keys); subclasses add what is special to them.
public partial class TowerDefenseCharacter
{
    // Per-spawn changes handed in by the spawner (level events, waves, bungee payloads).
    [Export] public TowerDefenseCharacterOverride @override;

    /// <summary>Hitpoints of the body and all armour still worn.</summary>
    public double GetTotalHitPoint()
        => instance == null ? 0 : instance.GetProjectileDamageableDurability(0);

    public virtual Godot.Collections.Dictionary ExportVariantSave() => new();
    public virtual void ImportVariantSave(Godot.Collections.Dictionary data) { }

    public virtual Godot.Collections.Dictionary ExportNetworkSpecialState() => new();
    public virtual void ImportNetworkSpecialState(Godot.Collections.Dictionary data) { }
    // Bumped by subclasses whenever their special state changes, so the host resends it.
    public virtual int GetNetworkSpecialStateRevision() => 0;

    /// <summary>The state every character saves: hitpoints, camp, cell and its own variant data.</summary>
    public Godot.Collections.Dictionary ExportCharacterSave()
    {
        var data = new Godot.Collections.Dictionary
        {
            ["name"] = name,
            ["gridPos"] = gridPos,
            ["position"] = GlobalPosition,
            ["camp"] = (int)camp,
            ["variant"] = ExportVariantSave(),
        };
        if (instance != null)
        {
            data["hitpoints"] = instance.hitpoints;
            data["hitpointScale"] = instance.hitpointScale;
            data["hypnoses"] = instance.hypnoses;
            data["sleep"] = instance.sleep;
        }
        return data;
    }

    public void ImportCharacterSave(Godot.Collections.Dictionary data)
    {
        PrepareForProgressRestore();
        try
        {
            gridPos = data.GetValueOrDefault("gridPos", gridPos).AsVector2I();
            GlobalPosition = data.GetValueOrDefault("position", GlobalPosition).AsVector2();
            if (instance != null)
            {
                SetHitpointAndScale(data.GetValueOrDefault("hitpointScale", 1.0).AsDouble(), IsInstanceValid(transformPoint) ? transformPoint.Scale.Abs() : Scale.Abs());
                instance.hitpoints = data.GetValueOrDefault("hitpoints", instance.hitpoints).AsDouble();
                if (data.GetValueOrDefault("hypnoses", false).AsBool() != instance.hypnoses)
                    Hypnoses();
                if (data.GetValueOrDefault("sleep", false).AsBool())
                    Sleep();
            }
            var variant = data.GetValueOrDefault("variant", new Godot.Collections.Dictionary()).AsGodotDictionary();
            if (variant.Count > 0 || ImportVariantSaveWhenEmpty())
                ImportVariantSave(variant);
            showHealthComponent?.MarkDirty();
        }
        finally
        {
            IsProgressRestoreInFlight = false;
        }
        DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.Ready(this, true);
    }
}
