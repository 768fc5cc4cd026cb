using System.Diagnostics;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class SemanticExtractionClient : IDisposable
{
    internal enum CardRelease
    {
        NotLoaded,
        Stopped,
        Busy,
    }

    internal enum RuntimeStartFailure
    {
        Other,
        MissingPack,
        MissingComponent,
        CardCapacity,
        OutOfMemory,
        ExitedDuringLoad,
        EvidenceIncomplete,
        ResidencyRefused,
        GenerationChanged,
        Unreachable,
        TimedOut,
        Cancelled,
    }

    /// <summary>
    /// Takes every inference lane and unloads the semantic reader so that OCR can run alone.
    /// Returns <c>null</c> when exclusive OCR is already held or the runtime is in use outside the
    /// lanes; otherwise a lease that gives the lanes back when disposed.
    /// </summary>
    internal async Task<IDisposable?> TryBeginFiniteOcrExclusiveAsync(CancellationToken cancellationToken)
    {
        await _startupGate.WaitAsync(cancellationToken);

        var gate = _inferenceGate;
        var reserved = 0;
        Process? stopping = null;

        try
        {
            ThrowIfDeviceOwnershipUnproved();

            if (FiniteOcrExclusive || Volatile.Read(ref _ungatedRuntimeUses) != 0 || !TryReserveAllLanes(gate, _inferenceConcurrency, out reserved))
            {
                return null;
            }

            Volatile.Write(ref _finiteOcrExclusive, 1);
            Volatile.Write(ref _idleMaintenanceOwnsRuntime, 1);

            // Re-checked after the flags are published: a use that began between the first check
            // and the writes would otherwise run alongside the unload.
            if (Volatile.Read(ref _ungatedRuntimeUses) != 0)
            {
                Volatile.Write(ref _idleMaintenanceOwnsRuntime, 0);
                Volatile.Write(ref _finiteOcrExclusive, 0);
                return null;
            }

            // Set before the child is stopped, so a later request must ask for the runtime before
            // it is recovered.
            Volatile.Write(ref _gpuRecoveryRequiresDemand, 1);
            var started = Stopwatch.GetTimestamp();
            var child = _process;

            if (child is not null && !child.HasExited)
            {
                stopping = child;
                var stop = StopChildForFiniteOcr;
                var stopped = stop is null ? KillAndConfirmExit(child) : stop(child);
                // Recorded whether or not the stop succeeded, so the exit is attributed to the
                // engine rather than to a crash.
                Volatile.Write(ref _childStoppedByEngine, child);

                if (!stopped)
                {
                    throw new InvalidOperationException("The semantic reader did not stop; exclusive OCR was not admitted.");
                }
            }

            // Runs even when no child was alive, so runtime state is torn down before OCR takes
            // the device.
            StopRuntime(true, false);
            EngineLog.Write($"Finite OCR semantic unload and memory settle: {(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds} ms.");

            // Ownership of the reserved lanes moves to the lease; zeroing keeps the finally block
            // from releasing them a second time.
            var count = reserved;
            reserved = 0;

            // The lease clears the flags before releasing lanes, so a waiter that wakes on a
            // released lane never sees exclusive OCR still set.
            return new FiniteOcrLease(() =>
            {
                Volatile.Write(ref _idleMaintenanceOwnsRuntime, 0);
                Volatile.Write(ref _finiteOcrExclusive, 0);

                while (count-- > 0)
                {
                    gate.Release();
                }
            });
        }
        catch (Exception error)
        {
            // A child that may still be running is not left to race a fresh start; it is fenced
            // until it exits.
            if (stopping is not null)
            {
                bool exited;

                try
                {
                    exited = stopping.HasExited;
                }
                catch
                {
                    exited = false;
                }

                if (!exited)
                {
                    RefuseUntilChildExits(stopping, error);
                }
            }

            Volatile.Write(ref _idleMaintenanceOwnsRuntime, 0);
            Volatile.Write(ref _finiteOcrExclusive, 0);
            throw;
        }
        finally
        {
            // Lanes are released only on the early-return and failure paths; on success this count
            // is already zero.
            while (reserved-- > 0)
            {
                gate.Release();
            }

            // Held for the whole admission, so a start cannot interleave with the unload.
            _startupGate.Release();
        }
    }

    /// <summary>
    /// Starts the reader ahead of the first request. A failure is only logged: the next request
    /// starts the reader again.
    /// </summary>
    internal async Task WarmUpAsync(Task? startupPrerequisite, CancellationToken cancellationToken)
    {
        try
        {
            if (startupPrerequisite is not null)
            {
                try
                {
                    // A failed prerequisite does not stop warm-up; only cancellation ends it here.
                    await startupPrerequisite.WaitAsync(cancellationToken);
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                }
            }

            await EnsureRuntimeAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (FiniteOcrBusyException)
        {
        }
        catch (Exception error)
        {
            EngineLog.Write($"Semantic reader warm-up failed: {EngineLogTerm.Kind(error)}; the next request starts the reader again.");
        }
    }
}

/// <summary>
/// A document that the reader was asked to classify but could not.
/// </summary>
internal sealed class ClassificationFailedException(Exception inner)
    : Exception("The reader's classification of this document failed.", inner);

/// <summary>
/// What a still-waiting reader is showing: how many chunks it has produced, and whether it went
/// quiet or was stopped for running away.
/// </summary>
internal sealed class ReaderReplyProgress(TimeSpan firstTokenLimit, TimeSpan idleLimit)
{
    private int _chunks;

    /// <summary>
    /// Presumably the text length at which the runaway check is applied; its use is not shown here.
    /// </summary>
    internal const int RunawayCheckCharacters = 1500;

    internal TimeSpan FirstTokenLimit { get; } = firstTokenLimit;

    internal TimeSpan IdleLimit { get; } = idleLimit;

    /// <summary>
    /// Read with Volatile because Observe increments from another thread.
    /// </summary>
    internal int Chunks => Volatile.Read(ref _chunks);

    internal bool WentQuiet { get; set; }

    internal void Observe() => Interlocked.Increment(ref _chunks);

    internal Func<string, bool>? Runaway { get; init; }

    internal bool StoppedRunaway { get; set; }
}
