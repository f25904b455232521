using Godot;

public static class DictionaryExtensions
{
    /// <summary>
    /// The value under key, or defaultValue when the key is missing.
    /// </summary>
    public static Variant GetValueOrDefault(this Godot.Collections.Dictionary dictionary, Variant key, Variant defaultValue = default)
    {
        return dictionary.TryGetValue(key, out Variant value) ? value : defaultValue;
    }
}
