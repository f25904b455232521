using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace DALVEVAN.ModEditor.Debugging;

/// <summary>
/// Loads a mod assembly image into its own collectible context, so the editor can load a rebuilt
/// image again after unloading the previous one.
/// </summary>
public sealed class ValriLioAssemblyLoader
{
    private AssemblyLoadContext _context;

    public int LoadedAssemblyCount => _context?.Assemblies is { } assemblies ? System.Linq.Enumerable.Count(assemblies) : 0;

    /// <summary>Unloads what was loaded before.</summary>
    public Assembly Load(string name, byte[] image, byte[] symbols)
    {
        Unload();
        _context = new AssemblyLoadContext("xw-editor:" + name, isCollectible: true);
        return _context.LoadFromStream(new MemoryStream(image), new MemoryStream(symbols));
    }

    /// <summary>The reference stays alive until the garbage collector has freed the context; null when nothing was loaded.</summary>
    public WeakReference Unload()
    {
        if (_context == null)
            return null;
        var reference = new WeakReference(_context);
        _context.Unload();
        _context = null;
        return reference;
    }
}
