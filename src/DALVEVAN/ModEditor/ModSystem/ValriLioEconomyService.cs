namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>A mod's economy facade; its points are in ValriLioEconomyPoints.</summary>
public sealed class ValriLioEconomyService
{
    internal ValriLioEconomyService() { }
}
