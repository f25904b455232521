using System;
using Godot;

/// <summary>
/// A buff (status effect) on a character. The config in a .tres is the template; each target gets
/// its own runtime instance, driven by the character's buff list: Enter, Step each frame until it
/// returns true, then Exit. Read-only clients run the *ReadOnlyClient hooks instead.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffConfig : Resource
{
    /// <summary>Bits of a character's unUseBuffFlags (TowerDefenseEnum.CHARACTER_BUFF_FLAGS).</summary>
    public enum TowerDefenseBuffFlag
    {
        none = 0,
        emSpeedDown = (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.EMP,
        fear = (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.FEAR,
    }

    [Export] public string key = "";
    // Reapplying the buff calls Refresh on the running one instead of being ignored.
    [Export] public bool refresh = true;
    // The buff tints the character's sprites.
    [Export] public bool canFliter = true;

    public TowerDefenseCharacter character;

    public TowerDefenseCharacterBuffConfig()
    {
        _Init();
    }

    /// <summary>Sets the defaults of a buff kind (its key ...) when it is constructed.</summary>
    public virtual void _Init() { }

    /// <summary>The buff kind named TowerDefenseCharacterBuff + key, or null for an unknown key.</summary>
    public static TowerDefenseCharacterBuffConfig CreateBuffByKey(string key)
    {
        var type = Type.GetType("TowerDefenseCharacterBuff" + key);
        return type != null && typeof(TowerDefenseCharacterBuffConfig).IsAssignableFrom(type) && !type.IsAbstract
            ? (TowerDefenseCharacterBuffConfig)Activator.CreateInstance(type)
            : null;
    }

    public virtual TowerDefenseCharacterBuffConfig CreateRuntimeInstance() => (TowerDefenseCharacterBuffConfig)Duplicate();

    public virtual bool CanApplyTo(TowerDefenseCharacter target) => true;
    // Whether it also acts on a hologram (a projected copy) of a character.
    public virtual bool AffectsHologram => false;
    // Damage it still has to deal, which keeps the battle from ending.
    public virtual bool HasPendingDamage => false;
    public virtual Color FrameMeshColorMultiplier => Colors.White;
    // Replaces the time scale of the character's produce timers while set.
    public virtual double? produceTimeScaleOverride => null;

    public virtual void Enter() { }
    public virtual void EnterReadOnlyClient() { }

    /// <summary>Re-enters after a save or a host snapshot restored the buff.</summary>
    public virtual void EnterRestored(bool readOnlyReplica)
    {
        if (readOnlyReplica)
            EnterReadOnlyClient();
        else
            Enter();
    }

    /// <summary>One frame of the buff; true when it has run out.</summary>
    public virtual bool Step(double delta) => false;
    public virtual void StepReadOnlyClient(double delta) { }
    public virtual void SyncPresentationReadOnlyClient() { }
    public virtual void Refresh(TowerDefenseCharacterBuffConfig config) { }

    /// <summary>Ends the buff normally.</summary>
    public virtual void Exit() { }
    public virtual void ExitReadOnlyClient() { }
    // Taken off by another effect; by default the same as running out.
    public virtual void Remove() => Exit();
    // Cancelled (purified); by default the same as running out.
    public virtual void Cancel() => Exit();
    // The character is destroyed while the buff runs.
    public virtual void Destroy() { }
}
