/*
 * A plant that hurts targets in its own row within three quarters of a grid tile horizontally,
 * dealing 100 damage to each of them per full second of continuous contact. While anything is in
 * range it sets its FireComponent's fireDirect and switches to a Roll animation, and it returns to
 * Idle when contact ends. Three exported properties keep backing fields and forward their values
 * to the fire component once the node is ready and the component is fetched. On death it spawns a
 * "PlantNutStarRollout" character once. Contact time, rolling state, the spawn flag and the fire
 * settings are saved and restored.
 */
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefensePlantNutStar : TowerDefensePlant
{
    /// <summary>
    /// Seconds of contact that count toward the next hit, reset to zero whenever no target is in
    /// range.
    /// </summary>
    private double _contactTime;
    private bool _rolling;
    /// <summary>
    /// Stops a second rollout from spawning, and is persisted across saves.
    /// </summary>
    private bool _rolloutSpawned;
    private FireComponent _fire;

    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Before _Ready fetches _fire, only the backing field is stored, and _Ready pushes the
            // values later.
            if (!IsNodeReady() || _fire == null) return;
            if (_fire is { IsReleased: false }) _fire.fireInterval = (float)value;
        }
    }

    [Export]
    public int fireNum
    {
        get => _fireNum;
        set
        {
            _fireNum = value;
            if (!IsNodeReady() || _fire == null) return;
            if (_fire is { IsReleased: false }) _fire.fireNum = value;
        }
    }

    [Export]
    public string projectileName
    {
        get => _projectileName;
        set
        {
            _projectileName = value;
            if (!IsNodeReady() || _fire == null) return;
            // Only the first fire check entry gets the name, and its projectile is cast to
            // FireComponentProjectileSingle.
            if (_fire is { IsReleased: false } && _fire.fireCheckList.Count > 0)
                ((FireComponentProjectileSingle)_fire.fireCheckList[0].projectile).projectileName = value;
        }
    }

    private double _fireInterval = 1.5;
    private int _fireNum = 1;
    private string _projectileName = "Star";

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;

        _fire = componentManager.GetRuntime<FireComponent>("character.fire");
        // With _fire now set, these setters push 3 and "NutStar" over the field defaults of 1.5
        // and "Star", while fireNum just resends its stored value.
        fireInterval = 3f;
        projectileName = "NutStar";
        fireNum = _fireNum;
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (!CanRunAbility()) return;
        if (!TowerDefenseManager.HasGameplayAuthority) return;

        TowerDefenseManager manager = TowerDefenseManager.Instance;
        // Contact window: ±75 % of one lawn tile horizontally.
        float contactRange = manager.GetMapGridSize().X * 0.75f;
        float posX = GetLogicalGlobalPosition().X;

        bool touching = false;
        // This is a tentative total that is only stored back into _contactTime below.
        double contactTime = _contactTime + delta * GetTimerTimeScale(false);
        // For example, 0.95 plus a delta of 0.1 gives 1.05, so every target in range is hurt this
        // frame and 0.05 carries over.
        bool timeUp = contactTime >= 1.0;

        foreach (TowerDefenseCharacter target in manager.GetCharacterLineList(gridPos.Y, true))
        {
            if (!GodotObject.IsInstanceValid(target) || !CanTarget(target) || target.IsDie() || target.isDestroy) continue;
            // The target also has to be hittable, collectible, not invincible and have bit 1 set
            // in maskFlags.
            if (!target.IsHitBoxEnabled || !target.instance.canBeCollection || target.instance.invincible || (target.instance.maskFlags & 1) == 0) continue;
            if (Mathf.Abs(target.GetLogicalGlobalPosition().X - posX) > contactRange) continue;

            touching = true;
            // Each full second of contact damages every target in range.
            if (timeUp) target.Hurt(100.0, true, default(Vector2), true, -1.0);
        }

        // Subtracting 1 instead of resetting to zero keeps the leftover fraction, so the hits stay
        // one second apart.
        _contactTime = touching
            ? (timeUp ? contactTime - 1.0 : contactTime)
            : 0.0; // reset once contact is lost

        {
            // This return skips the animation and flag updates, but the damage above has already
            // been applied.
            if (_fire == null || _fire.IsReleased) return;

            _fire.fireDirect = touching;

            // Switch to Roll on contact, back to Idle once contact ends.
            if (touching && sprite.clip != "Shoot" && sprite.clip != "Roll")
                sprite.SetAnimation("Roll", true, 0.0);
            // Idle is set only when Roll was started by contact and is still the current clip.
            if (!touching && _rolling && sprite.clip == "Roll")
                sprite.SetAnimation("Idle", true, 0.0);
            _rolling = touching;
        }

    }

    /// <summary>
    /// When the nut dies, a rollout is spawned once in its place.
    /// </summary>
    public override void SpawnDeathReplacement()
    {
        base.SpawnDeathReplacement();
        // Rollout spawning also needs gameplay authority and deathrattles that are allowed and not
        // suppressed.
        if (_rolloutSpawned || !TowerDefenseManager.HasGameplayAuthority || suppressDeathrattles || !CanTriggerDeathrattles) return;

        TowerDefensePacketConfig rolloutConfig = TowerDefenseManager.GetPacketConfig("PlantNutStarRollout");
        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        if (!GodotObject.IsInstanceValid(rolloutConfig) || !GodotObject.IsInstanceValid(characterNode)) return;

        TowerDefenseCharacter rollout = rolloutConfig.Create(GetLogicalGlobalPosition(), gridPos, groundHeight,
            EconomyOwnerAccountId, this, false, true);
        if (!GodotObject.IsInstanceValid(rollout)) return;

        // The flag is set only after a valid rollout exists, so a failed creation can be retried
        // on a later call.
        _rolloutSpawned = true;
        rollout.groundHeight = groundHeight;
        // When SpawnInheritCamp is ZOMBIE, the rollout is hypnotized.
        if (SpawnInheritCamp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE) rollout.EnsureSpawnHypnosis(true);
        characterNode.AddChild(rollout);
        TowerDefenseManager.PublishSpawnedCharacter(rolloutConfig.saveKey, rollout, true, 0.0, false, "", null);
    }

    public override Dictionary ExportVariantSave()
    {
        return new Dictionary
        {
            ["fireNum"] = fireNum,
            ["projectileName"] = projectileName,
            ["fireInterval"] = fireInterval,
            ["contactTime"] = _contactTime,
            ["rolling"] = _rolling,
            ["rolloutSpawned"] = _rolloutSpawned,
        };
    }

    public override void ImportVariantSave(Dictionary data)
    {
        // Missing keys fall back to the field defaults, and going through the setters updates a
        // live fire component.
        fireNum = data.ContainsKey("fireNum") ? data["fireNum"].AsInt32() : 1;
        projectileName = data.ContainsKey("projectileName") ? data["projectileName"].AsString() : "Star";
        fireInterval = data.ContainsKey("fireInterval") ? data["fireInterval"].AsDouble() : 1.5;
        _contactTime = data.GetValueOrDefault("contactTime", 0.0).AsDouble();
        _rolling = data.GetValueOrDefault("rolling", false).AsBool();
        _rolloutSpawned = data.GetValueOrDefault("rolloutSpawned", false).AsBool();
        // fireDirect is restored from _rolling because BatchUpdate leaves both equal to the last
        // contact state.
        if (_fire != null && !_fire.IsReleased) _fire.fireDirect = _rolling;
    }
}
