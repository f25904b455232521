/// <summary>
/// A character that takes the extra spawn state a multiplayer host sends with it.
/// </summary>
public interface INetworkSpawnStateReceiver
{
    void ImportNetworkSpawnState(Godot.Collections.Dictionary data);
}
