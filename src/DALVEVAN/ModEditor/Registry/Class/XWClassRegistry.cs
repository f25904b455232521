using System.Collections.Generic;
using Godot;

namespace DALVEVAN.ModEditor.Registry.Class;

/// <summary>The editor's class registry; here it serves the editor's UI icons.</summary>
public sealed class XWClassRegistry
{
    public static XWClassRegistry Instance { get; } = new();

    private readonly Dictionary<string, Texture2D> _icons = new();

    /// <summary>Icons are Godot editor icon names, loaded once from the editor's icon folder; null when missing.</summary>
    public Texture2D GetUIIcon(string name)
    {
        if (!_icons.TryGetValue(name, out var icon))
        {
            string path = $"res://addons/ModEditor/Icons/{name}.svg";
            _icons[name] = icon = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        }
        return icon;
    }
}
