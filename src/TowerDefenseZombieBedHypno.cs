/*
 * A zombie that hypnotizes the first character it touches, or smashes it when hypnosis is blocked
 * or does not take. Walk and attack processing share one contact routine that runs only with
 * gameplay authority. It keeps a set of characters already handled so each one is processed once
 * per continuous overlap. On death it spawns a single deferred "ZombieHypno" replacement that
 * copies its scale, hitpoint scale, visibility and hypnosis. A flag persisted in saves and network
 * state makes sure the replacement is spawned once.
 */
using Godot;
using System.Collections.Generic;

[Tool]
public partial class TowerDefenseZombieBedHypno : TowerDefenseZombie
{
    private const double WalkClipFrameRatio = 0.9444444444444444;
    /// <summary>
    /// Characters already handled during their current overlap; entries are pruned each frame once
    /// they stop intersecting, are destroyed or become invalid.
    /// </summary>
    private readonly HashSet<TowerDefenseCharacter> _contacts = new HashSet<TowerDefenseCharacter>();

    public override void WalkProcessing(double delta)
    {
        // Below half of the saved hitpoints the speed scale halves, e.g. 40 of 100 hp gives 0.26
        // instead of 0.52.
        walkSpeedScale = instance.hitpoints < instance.hitpointsSave * 0.5 ? 0.26 : 0.52;
        var globalPosition = GetGlobalPositionForPhysicsFrame(
            TowerDefenseProcessModeDispatch.CurrentPhysicsFrame);
        double spriteAnimationSpeed = walkSpeedScale * WalkClipFrameRatio;
        // Past the right edge of the map ground the walk animation plays at double speed.
        if (globalPosition.X > TowerDefenseManager.Instance.GetMapGroundRight())
        {
            sprite.timeScale = timeScale * spriteAnimationSpeed * 2;
        }
        else
        {
            sprite.timeScale = timeScale * spriteAnimationSpeed;
        }
        // Animation is updated on every peer, but contact logic stops here without authority, when
        // the ability cannot run, or when the attack component is null or released.
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || (attackComponent?.IsReleased ?? true)) { return; }
        _contacts.RemoveWhere(target => !GodotObject.IsInstanceValid(target) || target.isDestroy || !WorldHitRect.Intersects(target.WorldHitRect, true));
        if (!attackComponent.CanAttackOnContact()) return;
        var contact = attackComponent.target;
        if (!GodotObject.IsInstanceValid(contact)) return;
        // Brains, items and gravestones are smashed by cell every frame and never recorded in the
        // contact set.
        if (IsBrainTarget(contact) || contact is TowerDefenseItem or TowerDefenseGravestone) { attackComponent.SmashAttackCell(config.smashAttack); return; }
        // Add returns false for a character already in the set, so only the first frame of an
        // overlap acts.
        if (!_contacts.Add(contact)) return;
        contact = attackComponent.GetContactSpike(contact) ?? contact;
        // Armored targets are not hypnotized; a set spike value (not -1) hurts through the spike,
        // then this zombie dies.
        if ((contact.instance.physiqueTypeFlags & CharacterPhysiqueType.Armor) != 0)
        {
            if (contact.instance.spikeHurt != -1)
                attackComponent.HurtContactSpike(contact, contact.instance.spikeHurt);
            Die();
            return;
        }
        attackComponent.target = contact;
        // Disposed when the method returns, so the scope covers both the smash and the hypnosis
        // paths below.
        using var contactScope = new TowerDefenseCharacter.DamageContactScope(contact, attackComponent.GetContactCell(contact));
        if (contact.instance.HasBurstWheelArmor() || IsHypnosisBlocked(contact))
        {
            attackComponent.SmashAttack(config.smashAttack);
            return;
        }
        // An unchanged hypnoses value after the call means hypnosis did not take, so the target is
        // smashed instead.
        var oldHypno = contact.instance.hypnoses;
        contact.Hypnoses(15, true);
        if (contact.instance.hypnoses == oldHypno)
            attackComponent.SmashAttack(config.smashAttack);
    }
    /// <summary>
    /// Blocked by a buff flag, a hologram or a positive shield; plants are also blocked when their
    /// cell holds a live item shield on the same hypnosis side.
    /// </summary>
    private static bool IsHypnosisBlocked(TowerDefenseCharacter target)
    {
        if ((target.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.HYPNOSES) != 0 ||
           target.instance.hologram ||
           target.instance.shieldValue > 0)
            return true;
        var cell = target.DamageContactCell;
        if (target is not TowerDefensePlant ||
           !GodotObject.IsInstanceValid(cell))
            return false;
        var shield = cell.itemShield;
        return GodotObject.IsInstanceValid(shield) &&
           !shield.die &&
           !shield.isDestroy &&
           GodotObject.IsInstanceValid(shield.instance) &&
           shield.instance.hitpoints > 0 &&
           shield.instance.hypnoses == target.instance.hypnoses;
    }
    public override void AttackProcessing(double delta)
    {
        // Attacking reuses the walk routine, so contact handling continues in both states.
        WalkProcessing(delta);
    }
    public override bool WakeTriggersDeathrattle => true;
    private bool _deathReplacementSpawned;
    public override void SpawnDeathReplacement()
    {
        // Set before the authority check, so every peer records that the replacement was handled.
        if (_deathReplacementSpawned) return;
        _deathReplacementSpawned = true;
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        var packet = TowerDefenseManager.GetPacketConfig("ZombieHypno");
        if (!GodotObject.IsInstanceValid(packet)) return;
        var replacement = HasEconomyOwner
            ? packet.Create(EconomyOwnerAccountId, GetSpawnLogicalGlobalPosition(), gridPos, 0, this)
            : packet.Create(GetSpawnLogicalGlobalPosition(), gridPos, 0, default, this);
        if (!GodotObject.IsInstanceValid(replacement)) return;
        var hp = instance.hitpointScale;
        var scale = transformPoint.Scale.Abs();
        var hypnotized = instance.hypnoses;
        var hidden = invisible;
        var sandboxTeams = UsesSandboxTeams;
        InheritSandboxTeam(replacement);
        // Values are captured now and applied after deferral; if the character parent node is
        // gone, the replacement is freed instead.
        Callable.From(() =>
        {
            var parent = TowerDefenseManager.GetCharacterNode();
            if (!GodotObject.IsInstanceValid(replacement)) return;
            if (!GodotObject.IsInstanceValid(parent))
            {
                replacement.Free();
                return;
            }
            parent.AddChild(replacement);
            replacement.instance.hitpointScale = hp;
            replacement.transformPoint.Scale = scale;
            replacement.invisible = hidden;
            // Hypnosis is reapplied only when this zombie was hypnotized and sandbox teams are
            // off.
            if (hypnotized && !sandboxTeams) replacement.EnsureSpawnHypnosis(true);
            if (replacement is TowerDefenseZombie zombie) zombie.WalkReady();
            TowerDefenseManager.PublishSpawnedCharacter("ZombieHypno", replacement);
        }).CallDeferred();
    }
    public override Godot.Collections.Dictionary ExportVariantSave() =>
        new() { ["deathReplacementSpawned"] = _deathReplacementSpawned };
    public override void ImportVariantSave(Godot.Collections.Dictionary data) =>
        _deathReplacementSpawned = DictionaryExtensions.GetValueOrDefault(data, "deathReplacementSpawned", false).AsBool();
    public override Godot.Collections.Dictionary ExportNetworkSpecialState() =>
        ExportVariantSave();
    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data) =>
        ImportVariantSave(data);
    /// <summary>
    /// Revision moves from 0 to 1 once the replacement has been spawned.
    /// </summary>
    public override int GetNetworkSpecialStateRevision() =>
        _deathReplacementSpawned ? 1 : 0;
}
