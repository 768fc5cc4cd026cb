using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>Where a document's filing wall clock went, summed per stage: total milliseconds, the number of visits and the longest visit.
/// Concurrent documents each record their own stage time, so the sums can run past the wall clock they filled.</summary>
internal static class DocumentStageClock
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, (double Milliseconds, long Calls, double LongestMilliseconds)> Stages = new(StringComparer.Ordinal);

    private sealed class Run(string stage, long started) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Dispose may be called more than once, even concurrently; the exchange lets only the
            // first call record.
            if (Interlocked.Exchange(ref _done, 1) is 0)
            {
                Record(stage, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
        }
    }

    /// <summary>Time one stage; the measurement is recorded once, however often the returned handle is disposed.</summary>
    internal static IDisposable Start(string stage) => new Run(stage, Stopwatch.GetTimestamp());

    internal static async Task<T> TimeAsync<T>(string stage, Func<Task<T>> work)
    {
        using var _ = Start(stage);
        return await work();
    }

    internal static void Record(string stage, double milliseconds)
    {
        lock (Sync)
        {
            var (sum, calls, longest) = Stages.GetValueOrDefault(stage);
            // A stage missing from the table starts from zero time, zero visits and a zero longest
            // visit.
            Stages[stage] = (sum + milliseconds, calls + 1, Math.Max(longest, milliseconds));
        }
    }

    internal static IReadOnlyDictionary<string, (double Milliseconds, long Calls, double LongestMilliseconds)> Snapshot()
    {
        // The copy lets callers diff two snapshots while other documents keep recording.
        lock (Sync) return new Dictionary<string, (double, long, double)>(Stages, StringComparer.Ordinal);
    }

    /// <summary>The stages that were visited between two snapshots, worst first: the difference in time and visits, and the longest visit,
    /// rounded to the tenth of a second.</summary>
    internal static IReadOnlyList<(string Stage, double Seconds, long Visits, double LongestSeconds)> Over(
        IReadOnlyDictionary<string, (double Milliseconds, long Calls, double LongestMilliseconds)> start,
        IReadOnlyDictionary<string, (double Milliseconds, long Calls, double LongestMilliseconds)> end)
    {
        return
        [
            .. end.Select(pair => (Stage: pair.Key, Before: start.GetValueOrDefault(pair.Key), After: pair.Value))
                .Where(stage => stage.After.Calls > stage.Before.Calls)
                .Select(stage => (stage.Stage,
                    Seconds: Math.Round((stage.After.Milliseconds - stage.Before.Milliseconds) / 1000.0, 1),
                    Visits: stage.After.Calls - stage.Before.Calls,
                    LongestSeconds: Math.Round(stage.After.LongestMilliseconds / 1000.0, 1)))
                .OrderByDescending(stage => stage.Seconds)
        ];
    }
}

/// <summary>How busy each of the host's graphics cards was while reports held the meter. The readings come from an nvidia-smi utilization
/// query, keyed by card uuid; a host without a NVIDIA driver yields no readings and the table stays empty.</summary>
internal static class CardBusyMeter
{
    internal const string Query = "--query-gpu=uuid,utilization.gpu";

    internal static readonly TimeSpan Period = TimeSpan.FromSeconds(1);

    private static readonly object Sync = new();
    private static readonly Dictionary<string, (double Milliseconds, int Rounds)> Busy = new(StringComparer.OrdinalIgnoreCase);
    private static readonly AutoResetEvent Wake = new(false);
    private static int _holders;
    private static Thread? _sampler;
    private static int _sampling;

    /// <summary>A reading the tests supply in place of the nvidia-smi query; the meter prefers it whenever it is set.</summary>
    internal static Func<IReadOnlyDictionary<string, int>?>? ReadingForTesting { get; set; }

    /// <summary>The card inventory read while sampling, dropped whenever the session's measurement is cleared.</summary>
    internal static IReadOnlyList<GraphicsCard>? LastInventory { get; private set; }

    internal static IReadOnlyDictionary<string, (double Milliseconds, int Rounds)> Snapshot()
    {
        lock (Sync) return new Dictionary<string, (double, int)>(Busy, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Holds the meter to its sampling cadence until the returned handle is disposed; the first holder starts or wakes the sampler.</summary>
    internal static IDisposable Hold()
    {
        lock (Sync)
        {
            // Only the transition from no holders to one starts or wakes the sampler; later
            // holders join the running cadence.
            if (_holders++ is 0)
            {
                if (_sampler is null)
                {
                    // The thread is created once and parks on the event when idle; being a
                    // background thread, it does not keep the process alive.
                    _sampler = new Thread(SampleWhileHeld) { IsBackground = true, Name = "Card busy sampler", Priority = ThreadPriority.AboveNormal };
                    _sampler.Start();
                }
                else
                {
                    Wake.Set();
                }
            }
        }

        return new Release();
    }

    private sealed class Release : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Disposing a handle twice must not drop another holder's count.
            if (Interlocked.Exchange(ref _released, 1) is not 0) return;
            lock (Sync) _holders--;
        }
    }

    private static void SampleWhileHeld()
    {
        for (;;)
        {
            bool holding;
            // The holder count is read under the lock, but a release right after still allows one
            // more sample.
            lock (Sync) holding = _holders > 0;
            if (!holding)
            {
                // Nothing to measure: sleep until a holder arrives.
                Wake.WaitOne();
                continue;
            }

            Sample();
            // Asleep against the event rather than a Delay: a holder arriving wakes this loop at once. The cadence is one second with the
            // CUDA library present and five seconds without it.
            _ = Wake.WaitOne(CardMemoryNative.LibraryPresent ? Period : ToolPeriod);
        }
    }

    /// <summary>The cadence used when only the nvidia-smi tool can be asked.</summary>
    internal static readonly TimeSpan ToolPeriod = TimeSpan.FromSeconds(5);

    /// <summary>One sample of the cards: the test reading when set, otherwise the nvidia-smi query, parsed and folded into the tally.
    /// A machine that answers nothing tallies nothing.</summary>
    internal static void Sample()
    {
        // A second caller arriving mid-sample returns at once instead of querying twice; the flag
        // is cleared in finally so a failed sample does not block the next.
        if (Interlocked.Exchange(ref _sampling, 1) is not 0) return;

        try
        {
            var reading = ReadingForTesting is { } read
                ? read()
                : Parse(ResourceBudget.RunNvidiaSmiQuery(Query, false, out _));
            if (reading is null) return;

            // The inventory is read once, when no placement snapshot is known yet.
            if (GraphicsPlacement.Known is null && LastInventory is null && ReadingForTesting is null)
            {
                LastInventory = GraphicsCards.Read(false, out _);
            }

            lock (Sync)
            {
                foreach (var (card, percent) in reading)
                {
                    var (milliseconds, rounds) = Busy.GetValueOrDefault(card);
                    // The sum accumulates percentages, not milliseconds, despite the name;
                    // dividing by the rounds gives the mean utilization, e.g. readings of 40 and
                    // 60 give 100 over 2 rounds, a mean of 50.
                    Busy[card] = (milliseconds + percent, rounds + 1);
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Best effort: a failed query is one round the table does not have.
        }
        finally
        {
            Volatile.Write(ref _sampling, 0);
        }
    }

    /// <summary>One query's answer as each card's utilization percentage, keyed by the card's uuid. Null for a query that named no card.</summary>
    internal static IReadOnlyDictionary<string, int>? Parse(string? output)
    {
        if (output is null) return null;
        Dictionary<string, int> readings = new(StringComparer.OrdinalIgnoreCase);
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            if (fields.Length is 2 && fields[0].StartsWith("GPU-", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(fields[1].TrimEnd('%', ' '), NumberStyles.None, CultureInfo.InvariantCulture, out var percent))
            {
                // Readings outside 0 to 100 are clamped; a line without a uuid starting with GPU-
                // or with a non-numeric value is skipped.
                readings[fields[0]] = Math.Clamp(percent, 0, 100);
            }
        }

        // An answer naming no card is treated like no answer, so Sample tallies nothing for it.
        return readings.Count is 0 ? null : readings;
    }

    internal static void Forget()
    {
        lock (Sync) Busy.Clear();
        LastInventory = null;
    }
}

/// <summary>
/// One key the operator's ground truth leaves blank: how many training rows under it were blank and how many were filled.
/// </summary>
internal sealed record BlankEntry(string Key, int Blank, int Filled);

/// <summary>The whole rule a profile learns for one field: the keys its operator's ground truth establishes as blank, and the
/// scope a live page is matched against.</summary>
internal sealed record BlankSpec(string Scope, IReadOnlyList<BlankEntry> Entries);

/// <summary>
/// Learns where the operator leaves a field blank, by layout, by sender identifier or for the field as a whole. A key qualifies
/// when at least two of its rows are blank and the blank rows, less one, outweigh the filled rows at least four to one.
/// </summary>
internal static class BlankRule
{
    internal const string Layout = "layout", Sender = "sender", Field = "field";

    private const int Price = 4; // how many agreeing rows one blank correction must outweigh

    /// <summary>The blank rules one profile's training examples establish, one per scope that has any qualifying key.</summary>
    internal static IEnumerable<BlankSpec> Learn(IReadOnlyList<SearchExample> train)
    {
        // With no blank answer in the training set, no key could reach two blank rows, so every
        // scope is skipped.
        if (!train.Any(example => example.Answer.Trim().Length is 0))
        {
            yield break; // no ground truth is blank - there is nothing to learn
        }

        foreach (var scope in new[] { Layout, Sender, Field })
        {
            Dictionary<string, (int Blank, int Filled)> counts = new(StringComparer.Ordinal);
            foreach (var example in train)
            {
                foreach (var key in Keys(scope, example.AllPages, example.Layout))
                {
                    var (blank, filled) = counts.GetValueOrDefault(key);
                    counts[key] = example.Answer.Trim().Length is 0 ? (blank + 1, filled) : (blank, filled + 1);
                }
            }

            var entries = counts
                .Where(item => item.Value.Blank >= 2 && item.Value.Blank - 1 >= Price * item.Value.Filled)
                .Select(item => new BlankEntry(item.Key, item.Value.Blank, item.Value.Filled))
                .OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .ToList();
            if (entries.Count > 0)
            {
                yield return new BlankSpec(scope, entries);
            }
        }
    }

    /// <summary>One scope's keys for one page set: a layout's identity is its name, a sender's its identifiers, a
    /// field's is the single key "*".</summary>
    private static IEnumerable<string> Keys(string scope, IReadOnlyList<PageResult> pages, string layout)
        => scope switch
        {
            Layout => layout is not (null or "unrecognised") ? [$"layout:{layout}"] : [],
            Sender => SenderIdentity.Of(pages),
            _ => ["*"]
        };

    /// <summary>True when one of the page set's keys in the rule's scope still holds at least one blank row and the blank rows
    /// outweigh the filled ones four to one, after the left-out example's own row is taken away.</summary>
    internal static bool Applies(BlankSpec spec, IReadOnlyList<PageResult> pages, string layout, SearchExample? leaveOut)
    {
        var omitting = leaveOut is { } correction && correction.Answer.Trim().Length is 0;
        foreach (var key in Keys(spec.Scope, pages, layout))
        {
            // Binary search relies on Entries being sorted ordinally by key, as Learn leaves them.
            var entry = Find(spec.Entries, key);
            if (entry is null)
            {
                continue;
            }

            var (blank, filled) = (entry.Blank, entry.Filled);
            if (leaveOut is not null)
            {
                // Takes away the left-out example's own row from whichever side it counted toward,
                // so the example's own answer cannot vouch for the rule that predicts it. This
                // assumes the example was among the training rows behind the entry.
                if (omitting) blank--; else filled--;
            }

            // Same threshold as learning once the left-out row is gone: a qualifying key with 5
            // blank and 1 filled, less one blank row, gives 4 >= 4.
            if (blank >= 1 && blank >= Price * filled)
            {
                return true;
            }
        }

        return false;
    }

    private static BlankEntry? Find(IReadOnlyList<BlankEntry> entries, string key)
    {
        var min = 0; var max = entries.Count - 1;
        while (min <= max)
        {
            var middle = (min + max) / 2;
            var order = string.CompareOrdinal(entries[middle].Key, key);
            if (order is 0)
            {
                return entries[middle];
            }

            if (order < 0) min = middle + 1; else max = middle - 1;
        }

        return null;
    }

    internal static string Describe(BlankSpec spec)
        => spec.Scope switch
        {
            Layout => $"blank on {spec.Entries.Count} layout(s) the operator left it blank on",
            Sender => $"blank for {spec.Entries.Count} sender identifier(s) whose documents the operator left it blank on",
            _ => "blank, as the operator leaves it"
        };

    internal static string Stamp(BlankSpec spec)
        => spec.Scope + ":" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join("\u001E", spec.Entries.Select(entry => $"{entry.Key}\u001F{entry.Blank}\u001F{entry.Filled}"))))
            )[..16];
}

/// <summary>
/// Surveys one field's document types before the first routing packages are derived: the training headers are asked about in
/// batches of twenty, in parallel, and the answers are optionally consolidated.
/// </summary>
internal static class BootstrapDocumentTypeSurvey
{
    /// <summary>The local discovery batch size: how many document headers one request asks about.</summary>
    internal const int LocalBatchSize = 20;

    /// <summary>
    /// Hands the pooled survey candidates to <paramref name="read"/> for consolidation; no candidates give no types.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ConsolidateAsync(
        IReadOnlyList<LabDocumentTypeCandidate> candidates,
        Func<IReadOnlyList<LabDocumentTypeCandidate>, CancellationToken, Task<IReadOnlyList<string>>> read,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return candidates.Count is 0 ? [] : await read(candidates, cancellationToken);
    }

    /// <summary>
    /// Ask several small header windows of one gateway in parallel through the caller's provider seam.
    /// Work starts in order, answers are reassembled in order, and provider concurrency is bounded by
    /// <paramref name="batchedWidth"/>.
    /// </summary>
    internal static async Task<IReadOnlyList<LabDocumentTypeCandidate>> RunAsync(
        IReadOnlyList<string> headers,
        Func<int, IReadOnlyList<string>, CancellationToken, Task<IReadOnlyList<LabDocumentTypeCandidate>>> read,
        Action<int, int>? completed,
        CancellationToken cancellationToken,
        int batchedWidth = 1,
        int? localBatchSize = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var batchSize = localBatchSize ?? LocalBatchSize;
        // Chunk throws on a size below one, so a localBatchSize of zero or less fails here; no
        // headers give no batches and an empty result.
        var batches = headers.Chunk(batchSize).ToArray();
        var answers = new IReadOnlyList<LabDocumentTypeCandidate>[batches.Length];
        var progressGate = new object();
        var documentsRead = 0;
        await Parallel.ForEachAsync(
            Enumerable.Range(0, batches.Length),
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, batchedWidth), CancellationToken = cancellationToken },
            async (batchIndex, token) =>
            {
                token.ThrowIfCancellationRequested();
                var batch = batches[batchIndex];
                var startIndex = batchIndex * batchSize;
                // Each batch writes only its own slot, so no lock is needed here; the slot order,
                // not completion order, decides the final sequence. With 45 headers and size 20,
                // batch 2 starts at index 40 and holds five headers.
                answers[batchIndex] = await read(startIndex, batch, token);
                lock (progressGate)
                {
                    token.ThrowIfCancellationRequested();
                    documentsRead += batch.Length;
                    completed?.Invoke(documentsRead, startIndex + batch.Length - 1);
                }
            });
        cancellationToken.ThrowIfCancellationRequested();
        // Flattening the slots in index order keeps candidates in header order whatever order the
        // batches finished in.
        return answers.SelectMany(answer => answer).ToArray();
    }
}
