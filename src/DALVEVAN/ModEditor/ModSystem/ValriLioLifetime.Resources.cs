using System;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed partial class ValriLioLifetime
{
    /// <summary>Disposes the resource when the scope is cleaned up.</summary>
    public T Track<T>(T resource) where T : IDisposable
    {
        if (resource == null) throw new ArgumentNullException(nameof(resource));
        Track(resource.Dispose);
        return resource;
    }
}
