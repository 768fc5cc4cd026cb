namespace ZaldaRen.DocumentEngine;

/// <summary>
/// What a caller holds while it owns a share of the semantic reader (finite OCR's exclusive hold,
/// an ask in hand). Disposing it runs the release once; a second dispose does nothing.
/// </summary>
internal sealed class FiniteOcrLease(Action release) : IDisposable
{
    private Action? _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
