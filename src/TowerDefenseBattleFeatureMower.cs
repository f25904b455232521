/*
 * Lays a mower on each usable line at battle start when the level's "Open" flag (default true)
 * allows it, using the mower config named by "Mower" if the resource manager knows that name. Init
 * must run first: it sets mowerConfig and adds a mower manager under the battle control, which
 * Destroy frees. Each mower goes under the character node, half a cell left of the grid. Saves
 * keep each live mower's export and rebuild mowers by line on load. Sync state maps each line to
 * its mower's state and only updates mowers that already exist.
 */
using Godot;

/// <summary>
/// Puts a mower at the start of every usable line when the battle begins (on every peer; only
/// the host lets them hit).
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureMower : TowerDefenseBattleFeature
{
    public TowerDefenseMowerManager mowerManager;
    public MowerConfig mowerConfig;
    private bool _open = true;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        _open = data.GetValueOrDefault("Open", true).AsBool();
        string mowerName = data.GetValueOrDefault("Mower", "").AsString();
        // A name missing from the mower table leaves mowerConfig null, so CreateMower falls back
        // to a plain mower.
        if (!string.IsNullOrEmpty(mowerName) && ResourceManager.Instance.MOWERS.ContainsKey(mowerName))
            mowerConfig = TowerDefenseManager.GetMowerConfig(mowerName);
        mowerManager = new TowerDefenseMowerManager();
        control.AddChild(mowerManager);
    }

    public override System.Threading.Tasks.Task GameInit()
    {
        if (_open)
        {
            var manager = TowerDefenseManager.Instance;
            for (int line = 1; line <= manager.GetMapGridNum().Y; line++)
            {
                if (manager.GetMapLineUse(line)) CreateMower(line);
            }
        }
        return base.GameInit();
    }

    public override void Destroy()
    {
        if (GodotObject.IsInstanceValid(mowerManager)) mowerManager.QueueFree();
        base.Destroy();
    }

    /// <summary>Where a waiting mower of the line stands: half a cell left of the grid.</summary>
    public static Vector2 GetMowerPos(int line)
    {
        var manager = TowerDefenseManager.Instance;
        return new Vector2((float)manager.GetMapGroundLeft() - manager.gridSize.X * 0.5f, (float)TowerDefenseManager.GetMapLineY(line));
    }

    /// <summary>
    /// The mower's scene is the character scene named by its config, or a plain mower.
    /// </summary>
    public TowerDefenseMower CreateMower(int line)
    {
        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        if (!GodotObject.IsInstanceValid(characterNode)) return null;
        PackedScene scene = mowerConfig != null && !string.IsNullOrEmpty(mowerConfig.saveKey) && ResourceManager.Instance.TOWERDEFENSE_CHARCATERS.ContainsKey(mowerConfig.saveKey)
            ? TowerDefenseManager.GetChacraterScene(mowerConfig.saveKey)
            : null;
        var mower = scene?.Instantiate<TowerDefenseMower>() ?? new TowerDefenseMower();
        // A config the scene already carries is kept; only a mower without one takes the
        // feature's.
        mower.config ??= mowerConfig;
        mower.line = line;
        // Added before positioning, so the global position is set within the character node's
        // transform.
        characterNode.AddChild(mower);
        mower.GlobalPosition = GetMowerPos(line);
        return mower;
    }

    // A restored battle gets back the mowers it had (GameInitFromProgress does not lay new ones).
    public override Godot.Collections.Dictionary SaveFeature()
    {
        var mowers = new Godot.Collections.Array();
        foreach (Variant mower in TowerDefenseManager.Instance.GetMower())
        {
            // Destroyed mowers are left out, so a restored battle does not bring them back.
            if (mower.AsGodotObject() is TowerDefenseMower { isDestroy: false } m) mowers.Add(m.ExportVariantSave());
        }
        return new Godot.Collections.Dictionary { ["mowers"] = mowers };
    }

    public override void LoadFeature(Godot.Collections.Dictionary data, TowerDefenseLevelSaveConfigCSharp owner)
    {
        foreach (Variant saved in data.GetValueOrDefault("mowers", new Godot.Collections.Array()).AsGodotArray())
        {
            var mower = saved.AsGodotDictionary();
            CreateMower(mower.GetValueOrDefault("line", 1).AsInt32())?.ImportVariantSave(mower);
        }
    }

    public override Godot.Collections.Dictionary SyncSerialize()
    {
        var mowers = new Godot.Collections.Dictionary();
        foreach (Variant mower in TowerDefenseManager.Instance.GetMower())
        {
            // Keyed by line, so if two mowers share a line only the later one's state is kept.
            if (mower.AsGodotObject() is TowerDefenseMower m) mowers[m.line] = m.SyncSerialize();
        }
        return new Godot.Collections.Dictionary { ["mowers"] = mowers };
    }

    public override void SyncDeserialize(Godot.Collections.Dictionary state)
    {
        var mowers = state.GetValueOrDefault("mowers", new Godot.Collections.Dictionary()).AsGodotDictionary();
        foreach (Variant mower in TowerDefenseManager.Instance.GetMower())
        {
            // Entries for lines with no mower are ignored, and no mower is created here.
            if (mower.AsGodotObject() is TowerDefenseMower m && mowers.ContainsKey(m.line)) m.SyncDeserialize(mowers[m.line].AsGodotDictionary());
        }
    }
}
