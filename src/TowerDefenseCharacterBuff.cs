using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// The buffs on a character, one per key: adding a key it already has refreshes that buff.
/// </summary>
public sealed partial class TowerDefenseCharacterBuff
{
    private readonly TowerDefenseCharacter _owner;
    // The tint last put on the sprite; it is set again only when it changes.
    private Godot.Color _tint = Godot.Colors.White;
    public readonly Dictionary<string, TowerDefenseCharacterBuffConfig> buffDictionary = new();
    public bool IsReleased { get; private set; }

    public TowerDefenseCharacterBuff(TowerDefenseCharacter owner)
    {
        _owner = owner;
    }

    public bool BuffHas(string key) => buffDictionary.ContainsKey(key);

    public TowerDefenseCharacterBuffConfig BuffGet(string key) => buffDictionary.GetValueOrDefault(key);

    public void AddBuff(TowerDefenseCharacterBuffConfig buff)
    {
        if (IsReleased || buff == null || !buff.CanApplyTo(_owner))
            return;
        // Mods may block the buff, and set a new one's duration and strength.
        if (ValriLioExtensions.Modify(ValriLioCombatPoints.EffectAdmission, new(ValriLioCharacters.GetHandle(_owner), buff.key)).Blocked)
            return;
        if (buffDictionary.TryGetValue(buff.key, out var current))
        {
            // A buff that does not refresh keeps running as it is.
            if (buff.refresh)
            {
                current.Refresh(buff);
                ValriLioCombat.Effect(_owner, current, ValriLioEffectChange.Refreshed);
            }
            return;
        }
        if (ValriLioExtensions.HasHandlers(ValriLioCombatPoints.EffectParameters.Id))
            ValriLioCombat.ApplyParameters(buff, ValriLioExtensions.Modify(ValriLioCombatPoints.EffectParameters, ValriLioCombat.Parameters(_owner, buff)));
        buff.character = _owner;
        buffDictionary[buff.key] = buff;
        if (_owner.IsRemoteNetworkReplica)
            buff.EnterReadOnlyClient();
        else
            buff.Enter();
        ValriLioCombat.Effect(_owner, buff, ValriLioEffectChange.Applied);
    }

    /// <summary>Takes a buff off before its end (a buff may leave without its end effect then).</summary>
    public void DeleteBuff(string key) => EndBuff(key, false);

    // ranOut: the buff ended by itself (Exit) rather than being taken off (Remove).
    private void EndBuff(string key, bool ranOut)
    {
        if (!buffDictionary.Remove(key, out var buff))
            return;
        if (_owner.IsRemoteNetworkReplica)
            buff.ExitReadOnlyClient();
        else if (ranOut)
            buff.Exit();
        else
            buff.Remove();
        ValriLioCombat.Effect(_owner, buff, ValriLioEffectChange.Removed);
    }

    /// <summary>Advances every buff; those whose Step reports the end are removed.</summary>
    public void Step(double delta)
    {
        List<string> finished = null;
        foreach (var pair in new List<KeyValuePair<string, TowerDefenseCharacterBuffConfig>>(buffDictionary))
        {
            if (buffDictionary.ContainsKey(pair.Key) && pair.Value.Step(delta))
                (finished ??= new()).Add(pair.Key);
        }
        if (finished != null)
            foreach (var key in finished)
                EndBuff(key, true);
        RefreshTint();
    }

    // On a network replica the host decides when buffs end.
    public void StepReadOnlyClient(double delta)
    {
        foreach (var buff in new List<TowerDefenseCharacterBuffConfig>(buffDictionary.Values))
            buff.StepReadOnlyClient(delta);
        RefreshTint();
    }

    // The sprite takes the product of the tints of the buffs that tint.
    private void RefreshTint()
    {
        var tint = Godot.Colors.White;
        foreach (var buff in buffDictionary.Values)
            if (buff.canFliter)
                tint *= buff.FrameMeshColorMultiplier;
        if (tint == _tint || !Godot.GodotObject.IsInstanceValid(_owner.sprite))
            return;
        _tint = tint;
        _owner.sprite.SetRenderColorMultiplier(tint);
    }

    // The character is gone: every buff is destroyed with it.
    public void Release()
    {
        IsReleased = true;
        foreach (var buff in new List<TowerDefenseCharacterBuffConfig>(buffDictionary.Values))
            buff.Destroy();
        buffDictionary.Clear();
    }
}
