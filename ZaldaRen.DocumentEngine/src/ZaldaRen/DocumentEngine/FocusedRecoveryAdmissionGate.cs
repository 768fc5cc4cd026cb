
using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Limits recovery child processes without ordinary OCR to a configured strict width.
/// </summary>
internal sealed class FocusedRecoveryAdmissionGate(
    bool readmitsWhenChildIsGone = false,
    int width = 1)
{
    /// <summary>
    /// Initial and maximum count are both the width, clamped to at least 1, so the permit count can
    /// never exceed the configured width.
    /// </summary>
    private readonly SemaphoreSlim _permit = new(Math.Max(1, width), Math.Max(1, width));
    private int _keptPermits;
    private readonly bool _readmitsWhenChildIsGone = readmitsWhenChildIsGone;
    private readonly object _state = new();
    private CancellationTokenSource _unavailable = new();
    private int _poisoned;
    private readonly HashSet<int> _unconfirmedProcessIds = [];
    private bool _unconfirmedProcessUnknown;

    /// <summary>The exact number of focused admissions this engine process allows at once.</summary>
    internal int Width { get; } = Math.Max(1, width);

    internal async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ThrowIfPoisoned();
        var beginning = Stopwatch.StartNew();
        // Snapshot this generation's token before waiting. Poisoning cancels it and wakes every
        // queued waiter, and readmission installs a fresh one for later callers.
        var unavailable = Volatile.Read(ref _unavailable);
        using var requestAndBackend = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            unavailable.Token);
        try
        {
            // The wait ends on caller cancellation or when the gate is poisoned while this call is
            // queued.
            await _permit.WaitAsync(requestAndBackend.Token);
        }
        catch (OperationCanceledException ex) when (
            !cancellationToken.IsCancellationRequested && unavailable.IsCancellationRequested)
        {
            // Reached only when the gate was poisoned, not when the caller cancelled. Caller
            // cancellation still surfaces as OperationCanceledException.
            throw UnavailableException(ex);
        }

        bool permitHeld = true;
        bool operationStarted = false;
        long admissionMilliseconds = beginning.ElapsedMilliseconds;
        var admittedWork = Stopwatch.StartNew();
        try
        {
            if (BeforeAdmittedCheck is not null)
            {
                await BeforeAdmittedCheck();
            }
            // Recheck after admission, because another call may have poisoned the gate while this
            // one waited or ran the hook.
            ThrowIfPoisoned();
            // Set only here, so a handoff exception from the hook or from ThrowIfPoisoned
            // (UnavailableException is the same type) releases its permit instead of keeping it.
            operationStarted = true;
            return await operation(cancellationToken);
        }
        catch (FocusedOcrResourceHandoffException ex) when (operationStarted)
        {
            CancellationTokenSource? replacement = null;
            lock (_state)
            {
                // A missing or zero process id is recorded as unknown, which blocks readmission
                // until the engine restarts.
                if (ex.ProcessId is { } processId and not 0)
                {
                    _unconfirmedProcessIds.Add(processId);
                }
                else
                {
                    _unconfirmedProcessUnknown = true;
                }

                // Each handoff keeps one permit. With width 2 and two handoffs, no permit remains
                // until readmission returns both.
                _keptPermits++;
                // Only the first poisoning cancels the current generation; later handoffs just add
                // kept permits.
                if (Interlocked.Exchange(ref _poisoned, 1) == 0)
                {
                    replacement = _unavailable;
                }
            }

            // Cancel outside the lock so waiter cancellation callbacks never run while _state is
            // held.
            replacement?.Cancel();
            permitHeld = false;
            // The handed-over process owns this capacity until the orchestrator observes
            // its confirmed termination. Releasing it here would allow another OCR child.
            throw;
        }
        finally
        {
            if (permitHeld)
            {
                _permit.Release();
            }

            EngineLog.Write(
                $"Focused recovery timing: admission wait {admissionMilliseconds}ms; " +
                $"admitted work {admittedWork.ElapsedMilliseconds}ms; handoff released {permitHeld}.");
        }
    }

    /// <summary>Tests can observe the never-poisoned path without weakening the gate.</summary>
    internal Func<Task>? BeforeAdmittedCheck { get; set; }

    /// <summary>Tests can observe the conservative timeout/failure branch.</summary>
    internal Action? AfterReadmitRefused { get; set; }

    private void ThrowIfPoisoned()
    {
        // Fast path with no lock while the gate is healthy.
        if (Volatile.Read(ref _poisoned) == 0) return;
        if (TryReadmit()) return;
        AfterReadmitRefused?.Invoke();
        throw UnavailableException();
    }

    private bool TryReadmit()
    {
        if (!_readmitsWhenChildIsGone) return false;
        (int Identifier, int ProcessCount) reuse;
        int releasedPermits;
        // Poisoning, generation replacement, unconfirmed-process growth, permit restoration,
        // and readmission all use this one owner state. A process that is already gone can
        // therefore restore exactly the permits previously kept by a timeout or observation
        // fault without allowing a second permit to make a surviving child appear stopped.
        lock (_state)
        {
            // Another caller already readmitted while this one waited for the lock.
            if (Volatile.Read(ref _poisoned) == 0) return true;
            // Any unknown id, an empty set, or a single process not proven gone keeps the gate
            // closed.
            if (_unconfirmedProcessUnknown
                || _unconfirmedProcessIds.Count == 0
                || !_unconfirmedProcessIds.All(ProcessIsGone))
            {
                return false;
            }

            // Min is only a stable label for the log line.
            reuse = (_unconfirmedProcessIds.Min(), _unconfirmedProcessIds.Count);
            // The new token source is published before the flag clears, so callers that see the
            // gate healthy link to an uncancelled token.
            Volatile.Write(ref _unavailable, new CancellationTokenSource());
            _unconfirmedProcessIds.Clear();
            Volatile.Write(ref _poisoned, 0);
            releasedPermits = _keptPermits;
            _keptPermits = 0;
            if (releasedPermits > 0)
            {
                // Returns exactly the permits kept by handoffs, never more, so the count stays
                // within the width.
                _permit.Release(releasedPermits);
            }
        }

        EngineLog.Write(
            $"Focused recovery admits again: none of the {reuse.ProcessCount} OCR child process(es) " +
            $"that could not be confirmed stopped exists any more (first {reuse.Identifier}).");
        return true;
    }

    /// <summary>
    /// Conservatively checks a process identifier after an exception has already revealed
    /// that the identifier is an operating-system identifier, not a lifetime handle. A
    /// reused identifier keeps this engine instance restricted until restart. If Windows
    /// or .NET does not prove the original child gone, the restriction is also unchanged.
    /// </summary>
    internal static bool ProcessIsGone(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.HasExited;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process with that id is running.
            return true;
        }
        catch
        {
            // Any other failure, such as denied access, counts as not gone.
            return false;
        }
    }

    private FocusedOcrResourceHandoffException UnavailableException(Exception? innerException = null)
    {
        int? identifier;
        lock (_state)
        {
            // Null when the only unconfirmed process had no usable id.
            identifier = _unconfirmedProcessIds.Count == 0
                ? null
                : _unconfirmedProcessIds.Min();
        }

        string message = _readmitsWhenChildIsGone
            ? "Focused OCR recovery is unavailable until a previous enlarged OCR child is confirmed stopped."
            : "Focused OCR recovery is unavailable until the document engine restarts because a previous enlarged OCR child could not be confirmed stopped.";
        return new FocusedOcrResourceHandoffException(message, identifier, innerException);
    }
}
