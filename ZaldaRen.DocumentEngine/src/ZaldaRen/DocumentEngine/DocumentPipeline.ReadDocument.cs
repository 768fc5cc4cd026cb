using System.Buffers;
using System.Diagnostics;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// Runs one document's reading. Returns true when the read completes. When the caller has not
    /// cancelled, a timeout, an interrupted reader connection, a prompt too long for the reader or a
    /// truncated answer is logged and reported as false; a truncated answer is also handed to
    /// <paramref name="truncated"/>. Any other failure, and cancellation, propagates.
    /// </summary>
    private static async Task<bool> ReadDocumentAsync(
        Func<Task> read,
        CancellationToken cancellationToken,
        Action<SemanticAnswerTruncatedException>? truncated = null)
    {
        try
        {
            // Checking before the read means a caller that has already cancelled never starts it;
            // the cancellation escapes as OperationCanceledException, because none of the catch
            // filters below admit a cancelled token.
            cancellationToken.ThrowIfCancellationRequested();
            // Only the four exception types caught below become false. Any other failure
            // propagates unchanged, and so does one of these four when the caller has cancelled.
            await read().ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timed-out read keeps its completed readings; only its unfinished readings need
            // recovery.
            EngineLog.Write($"A fresh-job document read timed out; completed readings are retained and only unfinished readings need recovery.");
            return false;
        }
        catch (TransientHeavySemanticTransportException) when (!cancellationToken.IsCancellationRequested)
        {
            // The reader's connection was interrupted, so this document's answer could not be
            // trusted. Completed readings stay and unfinished readings are recovered as for a
            // timed-out answer.
            EngineLog.Write($"A fresh-job document reader connection was interrupted; completed readings are retained and only unfinished readings need recovery.");
            return false;
        }
        catch (SemanticPromptExceedsContextException) when (!cancellationToken.IsCancellationRequested)
        {
            // The document was too long for the reader even after trimming. Completed readings stay
            // and unfinished readings are recovered as for any skipped document.
            EngineLog.Write($"A fresh-job document was too long for the reader even after trimming; completed readings are retained and only unfinished readings need recovery.");
            return false;
        }
        catch (SemanticAnswerTruncatedException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The answer ran out of room before it finished, so this document is marked and the
            // other readings go on.
            EngineLog.Write($"A fresh-job document's answer ran out of room before it finished; that document is marked and the other readings go on.");
            // The truncated answer goes to the callback after the log line is written, so a
            // callback that throws replaces the false result with its own failure.
            truncated?.Invoke(exception);
            return false;
        }
    }

    /// <summary>
    /// Retires every phase worker of the pool within <see cref="PhasePoolRetirementLimit"/>. After a
    /// normal start the retirement time is logged, <paramref name="retired"/> is invoked and the pool
    /// is drained before it is disposed. If the retirement fails, a replacement failure is returned
    /// as it is; otherwise the pool is disposed and every child must be confirmed exited, or a
    /// handoff failure is returned. A failure whose children are all confirmed stopped is logged and
    /// reading continues. Returns null when nothing remains to report.
    /// </summary>
    private static async Task<Exception?> RetirePhasePoolAsync(ILocalPageReader phasePool, bool afterFailedStart, Action? retired)
    {
        // The limit is captured once so the log line about the timeout reports the same value the
        // token source was built with.
        TimeSpan retirementLimit = PhasePoolRetirementLimit;
        using CancellationTokenSource retirementTimeout = new(retirementLimit);
        Exception? retirementFailure = null;
        try
        {
            // The timestamp is taken before the retirement call, so the logged duration covers
            // only retirement and not the drain that follows it.
            long retirementStarted = Stopwatch.GetTimestamp();
            await phasePool.RetireAllWorkersBeforeSemanticAsync(
                retirementTimeout.Token,
                afterFailedStart).ConfigureAwait(false);
            // After a failed start there is no retirement time to log, no callback and no drain;
            // the pool still goes straight to disposal below.
            if (!afterFailedStart)
            {
                EngineLog.Write($"Finite OCR phase pool retirement: {(long)Stopwatch.GetElapsedTime(retirementStarted).TotalMilliseconds} ms.");
                retired?.Invoke();
                // A drain failure is caught below like a retirement failure, so it also leads to
                // the confirmed-exit path instead of a plain dispose.
                await DrainPhasePoolBeforeDisposalAsync(phasePool, PhasePoolDrainLimit).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Every failure is caught here, cancellation included, so the checks below decide
            // whether the failure is reported or only logged.
            retirementFailure = exception;
        }

        if (retirementFailure is null)
        {
            phasePool.Dispose();
            return null;
        }

        // A replacement failure is returned as it is and the pool is not disposed on this path, so
        // the caller decides what happens to it.
        if (EngineRestartPolicy.ReplacementFailureIn(retirementFailure) is not null)
        {
            return retirementFailure;
        }

        // Disposal and the exit check happen in one call. If any child cannot be confirmed exited,
        // the original failure is kept as the inner exception of the handoff failure.
        bool retirementConfirmed = phasePool.DisposeAndConfirmEveryChildExited();
        if (!retirementConfirmed)
        {
            return new FocusedOcrResourceHandoffException(
                "A temporary OCR pool could not be confirmed stopped after its retirement failed.",
                processId: null,
                innerException: retirementFailure);
        }

        // Only the timeout token's own cancellation counts as a timeout. An
        // OperationCanceledException raised while that token is still uncancelled is logged as an
        // ordinary cleanup failure.
        if (retirementFailure is OperationCanceledException && retirementTimeout.IsCancellationRequested)
        {
            EngineLog.Write($"OCR phase pool retirement did not finish within {(long)retirementLimit.TotalMilliseconds} ms; every child was confirmed stopped, the pool was disposed and reading continues.");
        }
        else
        {
            EngineLog.Write($"OCR phase pool cleanup failed after {EngineLogTerm.Kind(retirementFailure)}; every child was confirmed stopped, the pool was disposed and reading continues.");
        }

        // Once every child is confirmed stopped, the failure is logged and dropped, and null lets
        // reading continue.
        return null;
    }

    internal delegate Task<IReadOnlyList<FocusedOcrCandidate>> AdaptiveFocusedWindowReread(
        FocusedLineItemWindow window,
        Func<IReadOnlyList<FocusedOcrCandidate>, FocusedScale4Decision> decideScale4,
        CancellationToken cancellationToken);

    private enum FocusedColumn
    {
        Item,
        Description,
        Quantity,
        UnitPrice,
        Amount,
    }

    private enum PossibleHeaderKind
    {
        PrintedLineItem,
        AmountOnlyExpense,
    }
}
