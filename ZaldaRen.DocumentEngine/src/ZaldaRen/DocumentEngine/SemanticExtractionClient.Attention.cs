namespace ZaldaRen.DocumentEngine;

// Flash attention on the card reader: the lab setting turns it off, but setup keeps it on while
// any setup scope is open, and the reader is restarted at its width when the wanted setting changes.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>The lab setting that plans the card reader with flash attention off (and the memory that costs).</summary>
    internal static bool FlashAttentionOffPlanned =>
        Environment.GetEnvironmentVariable(LabFlashAttentionOffVariable)?.Trim() == "1";

    /// <summary>Off only for a card runtime, when the lab plans it off and no setup scope keeps it on.</summary>
    private bool FlashAttentionOffFor(RuntimeCandidate runtime) =>
        FlashAttentionOffPlanned && runtime.UsesGpu && Volatile.Read(ref _setupAttentionScopes) == 0;

    private Task EnsureReaderAttentionAsync(string reason, CancellationToken cancellationToken) =>
        ApplyFlashAttentionSettingAsync(cancellationToken, reason);

    /// <summary>
    /// Keeps flash attention on for the setup that holds the returned scope; disposing it lets the
    /// lab setting apply again once no other setup holds one.
    /// </summary>
    internal async Task<IAsyncDisposable> KeepFlashAttentionForSetupAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _setupAttentionScopes);
        try
        {
            await ApplyFlashAttentionSettingAsync(cancellationToken, "flash-attention-kept-for-setup");
        }
        catch
        {
            Interlocked.Decrement(ref _setupAttentionScopes);
            throw;
        }
        return new SetupAttentionScope(this);
    }

    private sealed class SetupAttentionScope(SemanticExtractionClient reader) : IAsyncDisposable
    {
        private int _disposed;

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            if (Interlocked.Decrement(ref reader._setupAttentionScopes) == 0)
                await reader.ApplyFlashAttentionSettingAsync(CancellationToken.None, "flash-attention-off-after-setup");
        }
    }
}
