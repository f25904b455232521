using System.Collections.Generic;
using Godot;

/// <summary>
/// The component runtimes of one character: built from its definitions, looked up by type and
/// key, ticked and fed input by the character, and released with it.
/// </summary>
public partial class CharacterComponentManager : RefCounted
{
    private readonly TowerDefenseCharacter _owner;
    private readonly List<CharacterComponentRuntime> _components = new();

    public IReadOnlyList<CharacterComponentRuntime> ResourceComponents => _components;

    public CharacterComponentManager() { }

    public CharacterComponentManager(TowerDefenseCharacter owner, IEnumerable<CharacterComponentDefinition> definitions)
    {
        _owner = owner;
        if (definitions == null)
            return;
        foreach (var definition in definitions)
            AddRuntimeComponent(definition);
    }

    /// <summary>
    /// The first live component of type T, and with the given key when one is given.
    /// </summary>
    public T GetRuntime<T>(string key = null) where T : CharacterComponentRuntime
    {
        foreach (var component in _components)
        {
            if (component is T match && !match.IsReleased && (key == null || match.Key == key))
                return match;
        }
        return null;
    }

    public CharacterComponentRuntime AddRuntimeComponent(CharacterComponentDefinition definition)
    {
        if (definition == null)
            return null;
        var runtime = definition.CreateRuntime();
        if (runtime == null)
            return null;
        _components.Add(runtime);
        runtime.Bind(_owner, definition);
        return runtime;
    }

    public void RemoveRuntimeComponent(CharacterComponentRuntime runtime)
    {
        if (runtime == null || !_components.Remove(runtime))
            return;
        runtime.Release(ComponentDetachReason.Removed);
    }

    public void PhysicsProcess(double delta)
    {
        // A component may remove itself or add another while ticking.
        for (int i = 0; i < _components.Count; i++)
            _components[i].PhysicsProcess(delta);
    }

    public void ProcessInput(InputEvent inputEvent)
    {
        for (int i = 0; i < _components.Count; i++)
        {
            if (_components[i].AcceptsInput)
                _components[i].ProcessInput(inputEvent);
        }
    }

    public void ReleaseAll()
    {
        foreach (var component in _components)
            component.Release(ComponentDetachReason.OwnerReleased);
        _components.Clear();
    }
}
