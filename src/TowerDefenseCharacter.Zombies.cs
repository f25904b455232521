using System;
using Godot;

// Members of the base character that the zombies call or override: vertical motion, knockback,
// riding on a host and the purify / restore hooks.
public partial class TowerDefenseCharacter
{
    // Vertical speed (negative is up); a zombie in the air falls back with its gravity.
    public double ySpeed;
    private TowerDefenseCharacter _attachmentHost;
    private Action<TowerDefenseCharacter, bool> _onAttachmentHostUnavailable;

    public bool HasHitBox => hitBox.Size != Vector2.Zero;

    // The cell a contact hit lands in (set by a DamageContactScope).
    public TowerDefenseCellInstance DamageContactCell => _damageContactCell;

    /// <summary>
    /// Hypnotises for time seconds (a lasting hypnosis for a non-positive time); with checkImmune
    /// the immune are left as they are.
    /// </summary>
    public void Hypnoses(double time, bool checkImmune)
    {
        if (checkImmune && TowerDefenseCharacterBuffHypnoses.IsImmune(this) || instance == null || instance.hypnoses)
            return;
        Hypnoses();
        if (time > 0)
            BuffAdd(new TowerDefenseCharacterBuffHypnoses { time = time });
    }

    /// <summary>A crushing blow: it goes past armour; smash-proof characters ignore it.</summary>
    public void SmashHurt(double num)
    {
        if (instance != null && !instance.invincibleSmash)
            Hurt(num, true, default, false);
    }

    // Dropping and rising bodies cannot be pushed.
    public virtual bool CanReceiveKnockback => !isRise && !IsDie() && !isDestroy;

    /// <summary>Pushes the character along X by offsetX.</summary>
    public void ApplyKnockbackOffset(float offsetX)
    {
        var position = GetLogicalGlobalPosition();
        position.X += offsetX;
        SetLogicalGlobalPosition(position);
        OnKnockbackDisplaced(offsetX);
    }

    // Whatever follows the body's X (a planned landing point) moves with the push.
    protected virtual void OnKnockbackDisplaced(float offsetX) { }

    /// <summary>Moves the character and the position cached for that physics frame together.</summary>
    public void SetGlobalPositionForPhysicsFrame(Vector2 position, ulong physicsFrame)
    {
        GlobalPosition = position;
        _physicsGlobalPositionFrame = physicsFrame;
        _physicsGlobalPosition = position;
    }

    /// <summary>
    /// Rides on host: when the host is destroyed, onUnavailable gets it (silentlyRemoved when it
    /// left without dying).
    /// </summary>
    public void BindAttachmentHost(TowerDefenseCharacter host, Action<TowerDefenseCharacter, bool> onUnavailable)
    {
        UnbindAttachmentHost();
        if (!IsInstanceValid(host))
            return;
        _attachmentHost = host;
        _onAttachmentHostUnavailable = onUnavailable;
        host.OnDestroy += AttachmentHostDestroyed;
    }

    public void UnbindAttachmentHost()
    {
        if (IsInstanceValid(_attachmentHost))
            _attachmentHost.OnDestroy -= AttachmentHostDestroyed;
        _attachmentHost = null;
        _onAttachmentHostUnavailable = null;
    }

    private void AttachmentHostDestroyed(TowerDefenseCharacter host)
    {
        var callback = _onAttachmentHostUnavailable;
        UnbindAttachmentHost();
        callback?.Invoke(host, !host.IsDie());
    }

    // Purified by a purify card: characters made from a plant turn back into it; others stay.
    public virtual void Purify() { }

    // Runs before a save is imported into a fresh character, so _Ready can tell a restore from a spawn.
    public virtual void PrepareForProgressRestore() => IsProgressRestoreInFlight = true;

    // Spawned inside the field (a thrown imp): its components run before it enters the battlefield.
    public void EnableComponentGameplayUntilBattlefieldEntry() => componentGameplayUntilBattlefieldEntry = true;
    public bool componentGameplayUntilBattlefieldEntry;
}
