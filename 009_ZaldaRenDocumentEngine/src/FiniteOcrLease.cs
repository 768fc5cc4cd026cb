namespace ZaldaRen.DocumentEngine;

/// <summary>A hold on finite OCR capacity; disposing it releases the hold exactly once.</summary>
internal sealed class FiniteOcrLease(Action release) : IDisposable
{
    private Action? _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}

/// <summary>Finite OCR capacity is held by other work, so the exclusive hold was not taken.</summary>
internal sealed class FiniteOcrBusyException : InvalidOperationException
{
    public FiniteOcrBusyException()
        : base("Finite OCR capacity is in use by other work.")
    {
    }
}
