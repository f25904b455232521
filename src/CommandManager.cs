using System.Linq;
using Godot;

/// <summary>
/// Switches, given as user arguments after "--" on the command line, e.g.
/// <c>godot --path . -- --debug-packet-open-all</c>.
/// </summary>
public partial class CommandManager : Node
{
    public static CommandManager Instance { get; private set; }

    /// <summary>
    /// Every packet counts as unlocked.
    /// </summary>
    public bool debugPacketOpenAll;
    /// <summary>
    /// Unlimited fire, read through TowerDefenseManager.IsUnlimitedFire.
    /// </summary>
    public bool debugUnlimitedFire;
    /// <summary>
    /// Hosts a two-player battle; read by MultiPlayerManager at start.
    /// </summary>
    public bool multiplayerHost;
    /// <summary>
    /// Joins the host at the setting network/multiplayer/address.
    /// </summary>
    public bool multiplayerJoin;

    public override void _EnterTree()
    {
        Instance = this;
        var args = OS.GetCmdlineUserArgs();
        debugPacketOpenAll = args.Contains("--debug-packet-open-all");
        debugUnlimitedFire = args.Contains("--debug-unlimited-fire");
        multiplayerHost = args.Contains("--multiplayer-host");
        multiplayerJoin = args.Contains("--multiplayer-join");
    }
}
