namespace ZaldaRen.DocumentEngine;

internal sealed partial class FilingAdvisorClient : IDisposable
{
    /// <summary>Ends the child processes this client started (the lifetime exists only once one
    /// was started).</summary>
    public void Dispose() => _lifetime?.Dispose();

    internal sealed partial class SetupSchemaSession : IAsyncDisposable
    {
        private readonly FilingAdvisorClient _owner;
        private readonly AdvisorSession? _session;
        private readonly Func<SetupStepRequest, CancellationToken, Task<string>>? _answer;
        private readonly Action<Exception>? _releaseFailure;
        private readonly SemaphoreSlim _reads;
        private readonly bool _ownsReads;
        private bool _disposed;
        private bool _designing;
    }
}
