using System;

public static class PipeExtensions
{
    /// <summary>Passes the value on to f, so a chain can go on with f's result.</summary>
    public static TResult Pipe<T, TResult>(this T value, Func<T, TResult> f) => f(value);
}
