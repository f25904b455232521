// Stand-in: no debugger is available on these machines. A run compiles the mod's scripts, loads
// the assembly and calls its entry point without stepping; breakpoints are not hit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using DALVEVAN.ModEditor.Debugging;
using DALVEVAN.ModEditor.ModSystem;
using Godot;
using Microsoft.CodeAnalysis;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// One loader serves the session for its whole life. StartAsync stops the previous run, then
/// compiles, emits, loads, finds the entry and invokes it. StopAsync clears the preview root and
/// unloads.
/// </summary>
public sealed class XWScriptDebugSession
{
    public sealed record StartResult(bool Success, string Message);

    private readonly XWScriptDebugHost _host;
    private readonly Node _previewRoot;
    private readonly ValriLioAssemblyLoader _loader = new();

    public XWScriptDebugSession(XWScriptDebugHost host, Node previewRoot)
    {
        _host = host;
        _previewRoot = previewRoot;
    }

    public bool IsRunning { get; private set; }
    public bool HasLiveSession => _loader.LoadedAssemblyCount > 0;
    public bool EntryPointInvoked { get; private set; }
    /// <summary>
    /// Starts true so a session that never ran reads as finished. StartAsync sets it false just
    /// before invoking, and the finally sets it back whether the entry returned, its task completed
    /// or either threw.
    /// </summary>
    public bool EntryTaskCompleted { get; private set; } = true;
    public int LoadedAssemblyCount => _loader.LoadedAssemblyCount;
    /// <summary>
    /// Replaced only when Unload returns a reference, so a null from Unload keeps the earlier
    /// value.
    /// </summary>
    public WeakReference LastLoadContextWeakReference { get; private set; }

    /// <summary>
    /// The entry is the manifest's entry type (or else the first type with one) and its static
    /// Initialize; a parameter that accepts the preview root gets it, any other gets null.
    /// </summary>
    public async Task<StartResult> StartAsync(string projectRoot, string filePath, string source, IReadOnlyDictionary<string, string> overlay)
    {
        await StopAsync();
        var compilation = await XWCSharpIdeService.CompileAsync(projectRoot, filePath, source, overlay);
        using var image = new MemoryStream();
        using var symbols = new MemoryStream();
        var emitted = compilation.Emit(image, symbols);
        if (!emitted.Success)
        {
            var error = emitted.Diagnostics.First(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error);
            return new StartResult(false, "编译失败：" + error);
        }
        var assembly = _loader.Load(compilation.AssemblyName ?? "ModScripts", image.ToArray(), symbols.ToArray());
        string entryName = "";
        // With a null root this is just manifest.json, relative to the process's working
        // directory.
        string manifestPath = Path.Combine(projectRoot ?? "", "manifest.json");
        if (File.Exists(manifestPath))
            entryName = JsonSerializer.Deserialize<ValriLioManifest>(File.ReadAllText(manifestPath))?.Entry ?? "";
        // Without a manifest entry, types are scanned in GetTypes order and the first with a
        // public static Initialize wins. A named type that GetType cannot find yields null, which
        // is filtered out, leaving no entry.
        var entry = (string.IsNullOrEmpty(entryName) ? assembly.GetTypes() : new[] { assembly.GetType(entryName) })
            .Where(type => type != null)
            .Select(type => type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(method => method != null);
        if (entry == null)
            return new StartResult(false, "没有找到入口：需要 public static Initialize 方法。");
        // Example: Initialize(Node root, string label) receives the preview root for root, since
        // the Node2D is a Node, and null for label.
        var arguments = entry.GetParameters().Select(parameter => parameter.ParameterType.IsInstanceOfType(_previewRoot) ? (object)_previewRoot : null).ToArray();
        IsRunning = true;
        EntryPointInvoked = true;
        EntryTaskCompleted = false;
        try
        {
            // A returned Task is awaited, so success is reported only after it finishes, and its
            // exception is caught here as well.
            if (entry.Invoke(null, arguments) is Task task)
                await task;
        }
        catch (Exception exception)
        {
            await StopAsync();
            // Invoke wraps what Initialize throws in TargetInvocationException, so its inner
            // exception is taken; an awaited task's exception arrives unwrapped.
            return new StartResult(false, (exception is TargetInvocationException { InnerException: { } inner } ? inner : exception).GetBaseException().Message);
        }
        finally
        {
            EntryTaskCompleted = true;
        }
        return new StartResult(true, $"已运行 {entry.DeclaringType!.FullName}.Initialize（主线程 {_host.MainThreadId}）");
    }

    /// <summary>Frees what the run put under the preview root and unloads its assembly.</summary>
    public async Task StopAsync()
    {
        // The preview root may already be freed, so it is checked before its children are queued
        // for deletion at frame end.
        if (GodotObject.IsInstanceValid(_previewRoot))
            foreach (var child in _previewRoot.GetChildren())
                child.QueueFree();
        IsRunning = false;
        LastLoadContextWeakReference = _loader.Unload() ?? LastLoadContextWeakReference;
        await Task.Yield();
    }
}
