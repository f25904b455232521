namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>The mod level being played, or null while a built-in level runs.</summary>
public static class ValriLioLevelSession
{
    public static ValriLioLevelIdentity? Current { get; private set; }

    public static void Select(ValriLioLevelIdentity identity) => Current = identity;

    public static void Clear() => Current = null;
}
