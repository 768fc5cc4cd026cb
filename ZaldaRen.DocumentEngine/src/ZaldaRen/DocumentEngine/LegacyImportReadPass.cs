namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reads the examples of a legacy import, several at once when asked to. An example that cannot be
/// read is tried again after the others instead of stopping the pass; three failures in a row raise
/// the error. Examples that still cannot be read are left out, unless an example that read before no
/// longer reads, in which case the reader is treated as down and nothing is left out.
/// </summary>
internal static class LegacyImportReadPass
{
    internal sealed record Outcome(bool Paused, IReadOnlyList<string> LeftOut);

    internal static async Task<Outcome> RunAsync(
        IReadOnlyList<LegacyExample> pending,
        Func<LegacyExample, Task> read,
        Func<bool> pauseRequested,
        Func<bool> jobExists,
        Func<int> readCount,
        Func<LegacyExample?> anExampleAlreadyRead,
        Func<int>? readsAtOnce = null)
    {
        // Without a limit, examples are read one at a time.
        readsAtOnce ??= static () => 1;

        var stopped = false;
        var read_order = new SortedDictionary<int, LegacyExample>();
        var failures_running = 0;
        LegacyExample? that_failed_first = null;

        var settled = new List<(int Position, LegacyExample Example, Task Reading)>();
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? thrown = null;
        var started_at = 0;

        while (true)
        {
            // The limit is asked for again on every round, so it can change mid-pass; Math.Max
            // keeps at least one read going even if it returns zero or less.
            while (thrown == null && !stopped && started_at < pending.Count && settled.Count < Math.Max(1, readsAtOnce()))
            {
                // A pause stops the reading of examples that have not been started yet; the ones in
                // flight are still waited for.
                if (pauseRequested())
                {
                    stopped = true;
                    break;
                }

                var position = started_at++;
                Task reading;

                try
                {
                    reading = read(pending[position]);
                }
                catch (Exception exception)
                {
                    // A read that throws before returning a task is turned into a faulted task, so
                    // it goes through the same handling as a failure reported by the task.
                    reading = Task.FromException(exception);
                }

                settled.Add((position, pending[position], reading));
            }

            if (settled.Count == 0)
            {
                break;
            }

            Task finished;

            if (settled.Count == 1)
            {
                finished = settled[0].Reading;
            }
            else
            {
                finished = await Task.WhenAny(settled.Select(item => item.Reading));
            }

            // Task.WhenAny hands back the task itself, so the matching entry is found by
            // reference.
            var finished_item = settled.First(item => ReferenceEquals(item.Reading, finished));
            settled.Remove(finished_item);

            try
            {
                await finished;
                // A success resets the run, so fail, fail, read, fail counts as one failure in a
                // row, not three.
                failures_running = 0;
                that_failed_first = finished_item.Example;
            }
            catch (Exception) when (thrown != null)
            {
                // The pass is already failing; this read is only waited for.
            }
            catch (Exception exception) when (IndividualExampleFailure(exception))
            {
                EngineLog.Write($"Legacy import: an example could not be read ({EngineLogTerm.Kind(exception)}); it is tried again after the others");
                // Keyed by position, so the retry follows the order of pending rather than the
                // order in which reads finished.
                read_order[finished_item.Position] = finished_item.Example;

                if (++failures_running >= 3)
                {
                    // The error is only captured here, so reads already in flight are still waited
                    // for before it is raised.
                    thrown = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception);
                }
            }
            catch (Exception exception)
            {
                thrown = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception);
            }
        }

        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        thrown?.Throw();

        if (stopped)
        {
            // After a pause, failed examples are neither retried nor left out.
            return new Outcome(Paused: true, LeftOut: Array.Empty<string>());
        }

        var failed = read_order.Values.ToList();

        if (failed.Count == 0)
        {
            return new Outcome(Paused: false, LeftOut: Array.Empty<string>());
        }

        // If no example was read at all, the failures are not treated as belonging to single
        // examples.
        if (readCount() == 0)
        {
            throw new InvalidDataException("No example could be read.");
        }

        var still_failing = new List<string>();
        var detected = false;

        foreach (var example in failed)
        {
            try
            {
                await read(example);
                that_failed_first = example;
                detected = true;
            }
            catch (Exception exception) when (IndividualExampleFailure(exception))
            {
                EngineLog.Write($"Legacy import: an example could not be read a second time ({EngineLogTerm.Kind(exception)})");
                still_failing.Add(example.Id);
                // Only the last retry decides this flag, so a failure at the end of the list
                // triggers the check below.
                detected = false;
            }
        }

        if (still_failing.Count > 0 && !detected)
        {
            try
            {
                // An example that is known to have read is tried again to tell a bad example from
                // a reader that has stopped working.
                var example_that_read = that_failed_first
                    ?? anExampleAlreadyRead()
                    ?? throw new InvalidDataException("No example could be read.");

                await read(example_that_read);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Nothing is left out once the reader is gone.
                EngineLog.Write($"Legacy import: {still_failing.Count} example(s) failed twice and an example that read before no longer reads ({EngineLogTerm.Kind(exception)}); the reader is treated as down, nothing is left out and resuming reads them again");
                throw;
            }
        }

        return new Outcome(Paused: false, LeftOut: still_failing);

        // A failure belongs to one example only if it is not a cancellation, is not a replacement
        // failure, and the job still exists.
        bool IndividualExampleFailure(Exception error) =>
            error is not OperationCanceledException && EngineRestartPolicy.ReplacementFailureIn(error) == null && jobExists();
    }
}
