using Godot;

/// <summary>
/// Something that happens to a character when a projectile, explosion or area reaches it. Each
/// event overrides the entry points it reacts to.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventBase : Resource
{
    // Once, on a character at a position.
    public virtual void Execute(Vector2 pos, TowerDefenseCharacter target) { }

    // Every frame of a continuous attack (a bite); only the events made for it override this.
    public virtual void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta) { }

    // A projectile hit the character.
    public virtual void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
        => Execute(projectile.GlobalPosition, target);

    // A projectile landed on the ground of a cell.
    public virtual void ExecuteGroundProject(TowerDefenseProjectile projectile, Vector2 pos, Vector2I gridPos) { }

    // A projectile was blocked (by a shield) before it reached a character.
    public virtual void ExecuteProjectBlocked(Vector2 position, Vector2I gridPos, TowerDefenseCharacter fireCharacter, TowerDefenseEnum.CHARACTER_CAMP camp) { }

    // Saved values (network and save), read back by Init.
    public virtual Godot.Collections.Dictionary Export() => new();
    public virtual void Init(Godot.Collections.Dictionary valueDictionary) { }
}
