namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>What a mod's card use achieved; Character stays default when nothing was placed.</summary>
public sealed record ValriLioCardUseResult(bool Used, ValriLioEntityHandle Character = default)
{
    public static ValriLioCardUseResult Rejected { get; } = new(false);
}
