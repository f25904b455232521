using System.Collections.Generic;
using Godot;

/// <summary>
/// Turns uid:// references from config files into res:// paths, remembering each answer.
/// </summary>
public static class ProjectResourceUidCache
{
    private static readonly Dictionary<string, string> Paths = new();

    /// <summary>
    /// The res:// path of a uid:// reference, "" for an unknown uid; any other path comes back as is.
    /// </summary>
    public static string ResolveResourcePath(string path)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith("uid://")) return path;
        lock (Paths)
        {
            if (Paths.TryGetValue(path, out var resolved)) return resolved;
            long id = ResourceUid.TextToId(path);
            resolved = id != ResourceUid.InvalidId && ResourceUid.HasId(id) ? ResourceUid.GetIdPath(id) : "";
            return Paths[path] = resolved;
        }
    }
}
