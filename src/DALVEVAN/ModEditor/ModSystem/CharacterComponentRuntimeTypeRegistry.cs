using System;
using System.Runtime.Loader;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Which mod a component runtime type comes from: the mod whose load context holds its assembly.</summary>
internal static class CharacterComponentRuntimeTypeRegistry
{
    internal static bool TryGetOwner(Type type, out string owner)
    {
        owner = AssemblyLoadContext.GetLoadContext(type.Assembly) is ModLoader.ModLoadContext context ? context.Owner : "";
        return owner.Length > 0;
    }
}
