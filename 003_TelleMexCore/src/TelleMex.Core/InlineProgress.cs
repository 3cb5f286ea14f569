namespace TelleMex.Core;

/// <summary>Inline <c>IProgress</c> adapter: zachowuje porządek handlerów i nie wymaga pompy
/// <see cref="System.Threading.SynchronizationContext"/> (jak <see cref="System.Progress{T}"/>).</summary>
public sealed class InlineProgress<T> : IProgress<T>
{
    private readonly Action<T> _report;
    public InlineProgress(Action<T> report) => _report = report;
    /// <summary>
    /// Runs the handler synchronously on the caller's thread; its exceptions reach the caller.
    /// </summary>
    public void Report(T value) => _report(value);
}
