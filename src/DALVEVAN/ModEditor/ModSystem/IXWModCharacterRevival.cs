namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>A mod's character component that can bring its dead character back (ValriLioCharacterService.ReviveAsync).</summary>
public interface IXWModCharacterRevival
{
    /// <summary>False when the component refuses the character's current state.</summary>
    bool TryRevive();
}
