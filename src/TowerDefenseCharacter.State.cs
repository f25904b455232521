using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using static TowerDefenseEnum;

// The character's state: model, camp, cell, flags and the queries the battle makes on them.
public partial class TowerDefenseCharacter
{
    // Frames the TransformWatcher waits for the replacement to enter the tree.
    private const int TransformTimeoutFrames = 30;

    [Export] public TowerDefenseCharacterConfig config;
    [Export] public AdobeAnimateSprite sprite;
    // The node the body is scaled and flipped through (hit boxes and effects follow it).
    [Export] public Node2D transformPoint;
    // The body's hit box, local to transformPoint (or to the character without one).
    [Export] public Rect2 hitBox = new Rect2(-20, -80, 40, 80);
    [Export] public Array<TowerDefenseArmorSlotConfig> armorSlots = new();
    // Damage point name -> remaining-hitpoint fraction at which DamagePointReach fires.
    [Export] public Godot.Collections.Dictionary<string, double> damagePoints = new();
    [Export] public CHARACTER_CAMP camp = CHARACTER_CAMP.PLANT;
    // Rows above and below gridPos the body also stands in (big characters).
    [Export] public int lineSpan;

    // Editor preview: shows the body as it looks at this remaining-hitpoint fraction.
    [Export(PropertyHint.Range, "0,1,0.01")]
    public double PreviewDamagePointPersontage
    {
        get => _previewDamagePointPersontage;
        set
        {
            _previewDamagePointPersontage = Math.Clamp(value, 0, 1);
            if (!IsInstanceValid(sprite))
                return;
            foreach (var point in damagePoints)
                sprite.SetFliter(point.Key, _previewDamagePointPersontage > point.Value);
        }
    }

    public TowerDefenseCharacterInstance instance;
    public TowerDefenseCellInstance cell;
    public TowerDefensePacketConfig packet;
    public TowerDefenseCharacterBuff buff;
    public CharacterComponentManager componentManager;
    public ShowHealthComponent showHealthComponent;
    public TargetRegistrationComponent targetRegistrationComponent;
    public SleepComponent sleepComponent;
    // The component runtimes built from the scene, and which of them run their own state machine.
    public List<CharacterComponentRuntime> componentConfigures = new();
    public List<int> stateMachineConfigIndices = new();
    public StateMachine StateMachine;

    public double groundHeight;
    public bool isDestroy, inWater, invisible, editorPreviewMode, skipDestroySet, suppressDeathrattles;
    public bool IsRemoteNetworkReplica, IsProgressRestoreInFlight;
    // Slowed by an EM blast (set by its buff while it lasts).
    public bool emSpeedDown;
    private TowerDefenseCellInstance _damageContactCell;
    private Vector2 _physicsGlobalPosition;
    private Rect2 _worldHitRect;
    private bool _hitBoxEnabled = true;

    public string name => config?.name ?? "";
    protected string iname => $"[{syncId}]";

    public bool die { get => instance?.die ?? false; set { if (instance != null) instance.die = value; } }
    public bool nearDie { get => instance?.nearDie ?? false; set { if (instance != null) instance.nearDie = value; } }
    public bool IsDie() => die || nearDie;
    public bool HasValidRuntimeConfiguration => IsInstanceValid(config) && IsInstanceValid(instance);

    public bool IsHitBoxEnabled => _hitBoxEnabled && !isDestroy && !die;
    public void SetHitBoxEnabled(bool enabled) => _hitBoxEnabled = enabled;

    // unUseBuffFlags of -1 (every flag) makes the character immune to all effects.
    public bool IsEffectImmune => instance != null && instance.unUseBuffFlags == (int)CHARACTER_BUFF_FLAGS.ALL;
    public bool IsBossCharacter => instance?.zombiePhysique == ZOMBIE_PHYSIQUE.BOSS;
    public virtual bool IsHardControlImmune => IsEffectImmune || IsBossCharacter;
    public bool IsSleepImmune => instance != null && (instance.unUseBuffFlags & (int)CHARACTER_BUFF_FLAGS.SLEEP) != 0;
    public bool IsSleep() => instance?.sleep ?? false;

    /// <summary>Whether the character stands inside the map's grid.</summary>
    public bool IsInsidePlantingArea => TowerDefenseManager.Instance?.CheckMapGridPosIn(gridPos) ?? false;

    /// <summary>A position past the ground's left or right edge (where characters leave the field).</summary>
    public static bool IsOutsideExitBounds(Vector2 pos)
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null)
            return false;
        return pos.X < manager.GetMapGroundLeft() - manager.gridSize.X || pos.X > manager.GetMapGroundRight() + manager.gridSize.X;
    }

    public bool IsTargetableFromLine(int line, bool includeSpan)
        => line == gridPos.Y || includeSpan && Math.Abs(line - gridPos.Y) <= lineSpan;

    public bool HasShield() => instance?.HasArmorWith(ARMOR_METHOD_FLAGS.SHIELD) ?? false;

    /// <summary>Armour that blocks projectile effects stops them unless the shot goes past the shield.</summary>
    public bool ProjectileEffectsBlocked(int damageFlags, int fireMethodFlags)
        => instance != null && (damageFlags & DamageFlags.IGNORE_SHIELD) == 0 && (fireMethodFlags & FireMethodFlags.DEAD) == 0
           && instance.HasArmorWith(ARMOR_METHOD_FLAGS.BLOCK_PROJECTILE_EFFECTS);

    public Vector2 GetLogicalGlobalPosition() => GlobalPosition;

    // The position of a part of the character (sprite, fire point), or of the character itself.
    public Vector2 GetLogicalGlobalPosition(Node2D part) => IsInstanceValid(part) ? part.GlobalPosition : GlobalPosition;

    public void SetLogicalGlobalPosition(Vector2 pos) => GlobalPosition = pos;

    /// <summary>GlobalPosition read once per physics frame, so every bullet of the frame sees the same spot.</summary>
    public Vector2 GetGlobalPositionForPhysicsFrame(ulong physicsFrame)
    {
        if (_physicsGlobalPositionFrame != physicsFrame)
        {
            _physicsGlobalPositionFrame = physicsFrame;
            _physicsGlobalPosition = GlobalPosition;
        }
        return _physicsGlobalPosition;
    }

    /// <summary>The hit box in world space now (whether or not it is enabled).</summary>
    public Rect2 WorldHitRect => (HitTransform * hitBox).Abs();

    /// <summary>A target that cannot act now (dying, asleep, frozen, buttered, dizzy): shots prefer others.</summary>
    public bool IsIncapacitatedTarget()
        => nearDie || IsSleep() || buff != null && (buff.BuffHas("Frozen") || buff.BuffHas("Butter") || buff.BuffHas("Dizziness"));

    private Transform2D HitTransform => IsInstanceValid(transformPoint) ? transformPoint.GlobalTransform : GlobalTransform;

    /// <summary>The hit box in world space, cached per physics frame unless refresh is asked.</summary>
    public bool TryGetActiveWorldHitRect(out Rect2 rect, bool refresh = false)
    {
        if (!IsHitBoxEnabled || !IsInsideTree())
        {
            rect = default;
            return false;
        }
        long frame = (long)Engine.GetPhysicsFrames();
        if (refresh || _worldHitRectCacheFrame != frame)
        {
            _worldHitRectCacheFrame = frame;
            _worldHitRect = WorldHitRect;
        }
        rect = _worldHitRect;
        return true;
    }

    public bool TryGetProjectileWorldHitRect(out Rect2 rect) => TryGetActiveWorldHitRect(out rect, false);

    /// <summary>The body's origin X and horizontal scale (its facing), read before a hit may free it.</summary>
    public bool TryGetCachedHitTransform(out float originX, out float scaleX)
    {
        if (!IsInsideTree())
        {
            originX = 0;
            scaleX = 1;
            return false;
        }
        var transform = HitTransform;
        originX = transform.Origin.X;
        scaleX = transform.Scale.X;
        return true;
    }

    public double GetTimerTimeScale() => timeScale;

    public void WakeUp()
    {
        if (instance == null || !instance.sleep)
            return;
        instance.sleep = false;
        instance.wakeUp = true;
        OnSleepStateChanged();
    }

    public void Sleep()
    {
        if (instance == null || instance.sleep || IsSleepImmune)
            return;
        instance.sleep = true;
        OnSleepStateChanged();
    }

    protected internal virtual void OnSleepStateChanged()
    {
        if (IsInstanceValid(sprite))
            sprite.SetAnimation(instance.sleep ? sleepAnimeClip : idleAnimeClip);
    }

    // The character's packet cost (what shovel events refund or burn).
    public int cost => packet?.GetCost(false) ?? 0;

    /// <summary>Whether the cells the character covers (a big plant's extendGrid too) meet the area.</summary>
    public bool IsInGridArea(Vector2I areaPos, Vector2I areaSize)
    {
        var area = new Rect2I(areaPos, areaSize);
        if (area.HasPoint(gridPos))
            return true;
        if (config is TowerDefensePlantConfig plantConfig)
            foreach (var offset in plantConfig.extendGrid)
                if (area.HasPoint(gridPos + offset)) return true;
        return false;
    }

    public void BuffAdd(TowerDefenseCharacterBuffConfig newBuff) => buff?.AddBuff(newBuff);
    public TowerDefenseCharacterBuffConfig BuffGet(string key) => buff?.BuffGet(key);
    public void BuffDelete(string key) => buff?.DeleteBuff(key);

    // Handle of the character for mods; asking for it registers the character with them.
    public DALVEVAN.ModEditor.ModSystem.ValriLioEntityHandle GetHandle()
        => DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.GetHandle(this);

    public void Lifecycle(string phase) => DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.Lifecycle(this, phase);
}
