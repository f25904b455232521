using System.Threading.Tasks;
using Godot;

/// <summary>
/// The node of a battle map. Its virtual hooks are the map's rules; a plain map changes nothing.
/// </summary>
public partial class TowerDefenseMap : Node2D
{
    public virtual Task EnterRoom(TowerDefenseCharacter character) => Task.CompletedTask;

    public virtual int GetBloverRepeatCount(TowerDefensePlant plant) => 1;

    public virtual double GetCharacterTimeScaleMultiplier(TowerDefenseCharacter character) => 1.0;

    public virtual double GetOutgoingDamageMultiplier(TowerDefenseCharacter source) => 1.0;

    public virtual bool PreventsBlowAway(TowerDefenseCharacter character) => false;

    /// <summary>True when the map handled the squash's fall itself.</summary>
    public virtual bool TrySquashFall(TowerDefenseCharacter unit) => false;

    public virtual void PlaySquashFallEffect(TowerDefenseCharacter unit, Vector2 surface) { }

    /// <summary>Replays on a peer an effect the host's map started.</summary>
    public virtual void ReplayMapEffect(StringName effectId, ulong randomSeed) { }

    internal virtual void OnBattleCharacterRemoved(TowerDefenseCharacter character) { }

    public virtual Godot.Collections.Dictionary SaveMapBase() => new() { ["name"] = Name };

    public virtual void LoadMapBase(Godot.Collections.Dictionary data) { }
}
