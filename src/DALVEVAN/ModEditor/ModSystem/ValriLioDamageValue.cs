/*
 * Holds one damage event's target, source, cause and amount; only same-assembly code can call the
 * constructor or set Attribution.
 */
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioDamageValue
{
    internal ValriLioDamageValue(ValriLioEntityHandle target, ValriLioEntityHandle source, string cause, double amount)
    {
        Target = target;
        Source = source;
        Cause = cause;
        Amount = amount;
    }
    public ValriLioEntityHandle Target { get; }
    public ValriLioEntityHandle Source { get; }
    public string Cause { get; }
    public ValriLioProjectileSource Attribution { get; internal init; }
    /// <summary>
    /// Public init lets callers make an altered copy through a with expression, leaving the
    /// original untouched.
    /// </summary>
    public double Amount { get; init; }
}
