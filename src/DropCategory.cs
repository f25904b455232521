/// <summary>
/// Currency drops go to the account's sun ledger; other drops fall as pooled objects.
/// </summary>
public enum DropCategory
{
    Currency,
    Item,
}
