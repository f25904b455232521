/*
 * Holds a packet name and grid cell as a Godot resource, and converts them to and from a
 * Dictionary using the same keys, so Init can read back what Export writes.
 */
using Godot;
using Godot.Collections;

[GlobalClass]
public partial class TowerDefenseLevelLookStarCheckConfig:Resource
{
    [Export] public string packetName = "";
    [Export] public Vector2I gridPos;
    
    public void Init(Dictionary data)
    {
        packetName  = data.GetValueOrDefault("PacketName", "").AsString();
        
        var arr = data.GetValueOrDefault("GridPos", new Array{0, 0}).AsGodotArray();
        // A GridPos array with fewer than two items gives (0, 0), and any items past the second
        // are ignored.
        gridPos = arr.Count >= 2 ? new Vector2I(arr[0].AsInt32(), arr[1].AsInt32()) : Vector2I.Zero;
    }
    public Dictionary Export()
    {
        Dictionary data = new Dictionary();
        data["PacketName"] = packetName;
        data["GridPos"] = new Array { gridPos.X, gridPos.Y };
        return data;
    }
}
