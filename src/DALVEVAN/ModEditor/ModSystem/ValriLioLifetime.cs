using System;
using System.Collections.Generic;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// One Mod's runtime cleanup scope. Registered cleanup actions run in reverse order when the scope is
/// cleaned up or disposed.
/// </summary>
public sealed partial class ValriLioLifetime : IDisposable
{
    private readonly List<Action> _cleanup = new();
    private bool _disposed;
    private bool _frozen;

    public string OwnerId { get; }

    public ValriLioLifetime(string ownerId)
    {
        OwnerId = ownerId ?? throw new ArgumentNullException(nameof(ownerId));
    }

    public void Track(Action cleanup)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ValriLioLifetime));
        }

        if (_frozen)
        {
            throw new InvalidOperationException("Mod 生命周期结构已冻结，请使用预先建立的运行时子作用域。");
        }

        _cleanup.Add(cleanup ?? throw new ArgumentNullException(nameof(cleanup)));
    }

    /// <summary>
    /// Creates a child scope with the same owner that is cleaned up together with this scope.
    /// </summary>
    public ValriLioLifetime CreateChildScope()
    {
        var child = new ValriLioLifetime(OwnerId);
        Track<ValriLioLifetime>(child);
        return child;
    }

    public T TrackNode<T>(T node) where T : Node
    {
        if (node == null) throw new ArgumentNullException(nameof(node));
        Track(() =>
        {
            // The node may already be freed elsewhere; QueueFree defers deletion.
            if (GodotObject.IsInstanceValid(node))
            {
                node.QueueFree();
            }
        });
        return node;
    }

    /// <summary>
    /// Locks the cleanup list; any later attempt to track a cleanup action throws.
    /// </summary>
    public void Freeze()
    {
        _frozen = true;
    }

    public IReadOnlyList<Exception> Cleanup()
    {
        if (_disposed)
        {
            return Array.Empty<Exception>();
        }

        // Set before running actions, so a repeated call returns no errors and a Track from inside
        // an action throws.
        _disposed = true;
        var errors = new List<Exception>();
        // Newest first, so later registrations, which may rely on earlier ones, are undone first.
        for (var index = _cleanup.Count - 1; index >= 0; index--)
        {
            // A throwing action does not stop the rest; its exception is collected.
            try
            {
                _cleanup[index]();
            }
            catch (Exception exception)
            {
                errors.Add(exception);
            }
        }
        _cleanup.Clear();
        return errors.AsReadOnly();
    }

    public void Dispose()
    {
        // Unlike Cleanup, Dispose throws one AggregateException if any action failed.
        var errors = Cleanup();
        if (errors.Count > 0)
        {
            throw new AggregateException($"Mod '{OwnerId}' 生命周期清理失败。", errors);
        }
    }
}
