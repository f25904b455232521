namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Authorize a stock victory-screen transition before a winning result is accepted.</summary>
public sealed record ValriLioModeGate
{
    /// <summary>
    /// Validation keeps Mode unchanged and never lets Allowed return to true.
    /// </summary>
    public string Mode { get; init; }
    public bool Allowed { get; init; }

    public ValriLioModeGate(string Mode, bool Allowed)
    {
        this.Mode = Mode;
        this.Allowed = Allowed;
    }
}
