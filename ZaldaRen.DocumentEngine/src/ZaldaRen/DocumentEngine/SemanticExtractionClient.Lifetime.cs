using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// The local runtime's end: stopping its child process, giving back what it held, and the
// client's own disposal.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>The runtime's reply to a tokenize ask: one entry per token.</summary>
    private sealed record TokenizeEnvelope(IReadOnlyList<JsonElement>? Tokens);

    /// <summary>How finite OCR stops the reader's child; unset, the child's tree is killed and its exit confirmed.</summary>
    internal Func<Process, bool>? StopChildForFiniteOcr { get; init; }

    /// <summary>Only a reader that reads text keeps its prompts cached between asks (the image reader is asked afresh).</summary>
    private bool LocalPromptCacheOn => !IsImageReader;

    /// <summary>One text's token count, and whether a reader counted it rather than the local estimate.</summary>
    private async Task<(int? Tokens, bool Authoritative)> CountOneAsync(string text, CancellationToken cancellationToken)
    {
        if (_understanding is null && (!_runtimeReady || _http is null))
        {
            using var cold = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCancellation.Token);
            return ((await _vocabularyTokenCounter.CountAsync([text], cold.Token))[0], false);
        }
        var (count, _) = await CountReadingTokensAsync(text, cancellationToken);
        return (count, count.HasValue);
    }

    /// <summary>Kills the child and its tree and waits for its exit; false when it has not exited by then.</summary>
    private static bool KillAndConfirmExit(Process child)
    {
        try
        {
            if (!child.HasExited) child.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It exited between the check and the kill.
        }
        return child.WaitForExit(TimeSpan.FromSeconds(15));
    }

    private void StopRuntime(bool releaseReservationResidency, bool releaseResidentCache)
    {
        lock (_runtimeSync)
        {
            StopRuntimeUnlocked(releaseReservationResidency, releaseResidentCache);
        }
    }

    /// <summary>
    /// Stops the runtime's child and transport and marks the reader not ready. With
    /// <paramref name="releaseReservationResidency"/> the reader's residency on the card is given back
    /// too (the card is wanted elsewhere); an idle unload keeps it, so the next document finds its room.
    /// With <paramref name="releaseResidentCache"/> the images bound to this reader for its prompt
    /// cache are forgotten. Called under the runtime lock.
    /// </summary>
    private void StopRuntimeUnlocked(bool releaseReservationResidency, bool releaseResidentCache = false)
    {
        _runtimeReady = false;
        _runtimeGeneration = null;
        _activeRuntime = null;
        var child = _process;
        var transport = _http;
        _process = null;
        _http = null;
        transport?.Dispose();
        if (child is not null && !KillAndConfirmExit(child))
            EngineLog.Write($"The document reader's runtime (pid {child.Id}) did not confirm its exit after it was stopped.");
        if (releaseReservationResidency && Interlocked.Exchange(ref _countedOnCard, 0) != 0)
            ResourceBudget.ReaderResidency(false);
        if (releaseResidentCache)
            foreach (var bound in _imageReaders.Where(bound => ReferenceEquals(bound.Value.Client, this)).ToList())
                _imageReaders.TryRemove(bound);
    }

    public void Dispose()
    {
        if (_disposing) return;
        _disposing = true;
        _lifetimeCancellation.Cancel();
        _roomWatch?.Dispose();
        _idleWatch?.Dispose();
        _widthWatch?.Dispose();
        lock (_roomStopSync)
        {
            _roomStop?.Dispose();
            _roomStop = null;
        }
        foreach (var replica in _replicas) replica.Dispose();
        if (_understanding is null) StopRuntime(releaseReservationResidency: true, releaseResidentCache: true);
        _processLifetime.Dispose();
    }

    /// <summary>
    /// Waits up to <paramref name="limit"/> for the reader's warm-up; true when a host reader is
    /// supplied or the local runtime is ready by then.
    /// </summary>
    internal async Task<bool> WaitForRuntimeAsync(TimeSpan limit, CancellationToken cancellationToken)
    {
        if (_understanding is not null) return true;
        try
        {
            await _warmupTask.Value.WaitAsync(limit, cancellationToken);
        }
        catch (TimeoutException)
        {
            // Not ready within the limit: the state below says so.
        }
        return _runtimeReady;
    }

    /// <summary>Sheds this reader's model and each replica's, each within the limit; the lane names say which.</summary>
    internal async Task<IReadOnlyList<(string Lane, CardRelease State)>> ReleaseCardsAsync(
        TimeSpan limit, CancellationToken cancellationToken)
    {
        var released = new List<(string Lane, CardRelease State)> { ("primary", await ReleaseThisReaderAsync(limit, cancellationToken)) };
        foreach (var replica in _replicas)
            released.Add((replica._replicaCard, await replica.ReleaseThisReaderAsync(limit, cancellationToken)));
        return released;
    }
}
