/*
 * Keeps a stack of temporary 2D cameras for each viewport, pushed by scene code and each tied to a
 * lifetime scope and to its own tree exit. When the current camera is removed, control passes to
 * the newest live camera left in the stack, or else to the camera the viewport had before the
 * first push.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

internal static class ValriLioCameraStack
{
    private sealed class StackState
    {
        public Camera2D? Original;
        public readonly List<Camera2D> Cameras = [];
    }

    /// <summary>
    /// Keyed by the viewport's instance id; an entry is dropped once its camera list empties.
    /// </summary>
    private static readonly Dictionary<ulong, StackState> States = [];

    internal static Camera2D Push(Node scene, ValriLioLifetime scope, Vector2 position, Vector2 zoom)
    {
        var viewport = scene.GetViewport();
        var id = viewport.GetInstanceId();
        if (!States.TryGetValue(id, out var state))
            States[id] = state = new StackState { Original = viewport.GetCamera2D() };
        var camera = new Camera2D { Zoom = zoom };
        scene.AddChild(camera);
        camera.GlobalPosition = position;
        state.Cameras.Add(camera);
        // Both the scope and TreeExiting can call Remove, so this flag makes it run once.
        var removed = false;
        void Remove()
        {
            if (removed) return;
            removed = true;
            // Read before QueueFree, since the camera may stop being valid afterwards.
            var current = GodotObject.IsInstanceValid(camera) && camera.IsCurrent();
            state.Cameras.Remove(camera);
            if (GodotObject.IsInstanceValid(camera))
            {
                camera.TreeExiting -= Remove;
                camera.Enabled = false;
                camera.QueueFree();
            }
            if (current)
            {
                // Example: push A then B, remove B while current, and A becomes current; removing
                // A then restores Original.
                var next = state.Cameras.LastOrDefault(c => GodotObject.IsInstanceValid(c) &&
                                                            !c.IsQueuedForDeletion()) ??
                           state.Original;
                if (GodotObject.IsInstanceValid(next) && !next!.IsQueuedForDeletion())
                    next.MakeCurrent();
            }
            if (state.Cameras.Count == 0) States.Remove(id);
        }
        scope.Track(Remove);
        camera.TreeExiting += Remove;
        camera.MakeCurrent();
        return camera;
    }
}
