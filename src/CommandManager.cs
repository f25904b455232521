using System.Linq;
using Godot;

/// <summary>
/// Debug switches, given as user arguments after "--" on the command line, e.g.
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

    public override void _EnterTree()
    {
        Instance = this;
        var args = OS.GetCmdlineUserArgs();
        debugPacketOpenAll = args.Contains("--debug-packet-open-all");
        debugUnlimitedFire = args.Contains("--debug-unlimited-fire");
    }
}
