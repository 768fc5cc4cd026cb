#pragma warning disable CS7022

using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

sealed partial class EngineRequestRouter : IDisposable
{
    static readonly JsonSerializerOptions PeekJson = new(JsonSerializerDefaults.Web);
    static readonly TimeSpan TruthSetHold = TimeSpan.FromSeconds(60);
    static readonly object RequestTimingSync = new();
    static readonly Dictionary<string, List<(long Total, long Wait, long Work, long After)>> RequestTimings =
        new(StringComparer.Ordinal);
    static long _requestTimingsSince = System.Diagnostics.Stopwatch.GetTimestamp();

    // When the reasoner stops answering, a card's field design is given back and the same question
    // came round on every listing — a silence per card per listing, with nothing changed. The
    // outage is worth naming once; the design is worth trying again once it is back.
    internal static readonly TimeSpan SuggestedTypeDesignOutageNote = TimeSpan.FromMinutes(10);

    // Designs the fields each named card is worth asking for, and runs it in the background once
    // the job is quiet.
    void StartSuggestedTypeFieldDesigns(string jobId, IReadOnlyList<JobSuggestion> visible)
    {
        // A card qualifies only while it still waits on the operator, has a real label and
        // evidence documents, has no fields yet, and has used fewer than two attempts.
        var due = visible.Where(card =>
            card.Kind == "document-type" && card.RequiresOperatorDecision
            && !card.ProposedLabelIsGuess && card.ProposedFields is null
            && !string.IsNullOrWhiteSpace(card.ProposedLabel)
            && card.EvidenceDocumentIds is { Count: > 0 }
            && suggestedTypeFieldDesigns.GetValueOrDefault(SuggestedTypeFieldDesignKey(jobId, card)) < 2)
            .ToList();
        // Only one design run per job at a time; the in-flight mark is always removed in the
        // finally below, so a failed run frees the job for the next listing.
        if (due.Count == 0 || jobOperations.IsPaused(jobId)
            || !suggestedTypeFieldDesignsInFlight.TryAdd(jobId, true))
            return;
        _ = Task.Run(async () =>
        {
            var stop = CancellationToken.None;
            try
            {
                // The run waits up to thirty minutes for the job to stay quiet for thirty seconds,
                // and gives up silently if it never does.
                if (!await jobOperations.YieldUntilQuietAsync(jobId, TimeSpan.FromSeconds(30),
                        TimeSpan.FromMinutes(30), TimeSpan.FromMilliseconds(250), startAtLimit: false))
                    return;
                using var background = await jobOperations.EnterAsync(
                    jobId, foreground: false, caller: nameof(StartSuggestedTypeFieldDesigns));
                stop = background.StopToken;
                // Be polite to operations that only raced the quiet check while work begins.
                await jobOperations.YieldWhileOtherOperationsRunAsync(
                    background, maximumChecks: 600, interval: TimeSpan.FromMilliseconds(100));
                using (store.JobDates(jobId))
                    foreach (var card in due)
                    {
                        if (jobOperations.IsPaused(jobId)) return;
                        // The card may have been decided or relabelled while this run waited, so
                        // it is checked again before any attempt is spent.
                        if (!store.SuggestedTypeCardStillPending(jobId, card.Id, card.ProposedLabel)) continue;
                        var attempt = SuggestedTypeFieldDesignKey(jobId, card);
                        // An outage attempt is refunded, but the reasoner can still answer an
                        // invalid field design for the same inputs. The opportunity is consumed
                        // before the call so that bad output cannot orbit the model on every scan.
                        suggestedTypeFieldDesigns.AddOrUpdate(attempt, 1, (_, tries) => tries + 1);
                        var corpus = store.MemberDocumentPages(
                            jobId, card.EvidenceDocumentIds!, take: 8);
                        if (corpus.Count == 0) continue;
                        IReadOnlyList<SuggestedTypeField>? fields;
                        using var work = CancellationTokenSource.CreateLinkedTokenSource(stop);
                        var shared = 0;
                        // The monitor cancels the reasoner call only once the call reports it
                        // holds the shared device and foreground reading has started, so the
                        // device goes back to reading.
                        var monitor = CancelWhenAsync(GiveWayWhen(
                            () => Volatile.Read(ref shared) != 0, ReadingWorkRunning), work);
                        try
                        {
                            fields = await pipeline.DesignSuggestedTypeFieldsAsync(
                                card.ProposedLabel!, corpus,
                                new SemanticWorkContext(SemanticExecutionOrigin.LearningReplay, jobId),
                                work.Token, ReadingWorkRunning, () => Volatile.Write(ref shared, 1));
                        }
                        // Giving the engine back is not an answer: put the attempt back so the
                        // card keeps its place in line for when the engine is free again.
                        catch (Exception busy) when (SuggestedTypeDesignGaveWay(busy, work.Token))
                        {
                            GiveBackSuggestedTypeFieldDesign(suggestedTypeFieldDesigns, attempt);
                            // That the reasoner is not answering is the operator's to know; each
                            // card's next design tries again on its own.
                            NoteSuggestedTypeDesignOutage(busy, work.Token);
                            // After an outage or giving way the remaining cards are left for a
                            // later listing rather than tried against the same busy or absent
                            // reasoner.
                            return;
                        }
                        finally
                        {
                            // Cancelling here also ends the monitor's delay, so awaiting it never
                            // waits out a whole poll interval.
                            work.Cancel();
                            await monitor;
                        }
                        // A null design ends the run without saving; the attempt stays used.
                        if (fields is null) return;
                        store.SaveSuggestedTypeFields(jobId, card.Key,
                            card.ProposedLabel!, fields);
                    }
            }
            catch (JobOperationClosedException) { }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception exception)
            {
                EngineFailureLog.Handled(EngineFailureSite.SuggestedTypeFieldDesign, exception);
            }
            finally
            {
                suggestedTypeFieldDesignsInFlight.TryRemove(jobId, out _);
            }
        });
    }

    // Reading is running while a foreground operation or a boundary reread is under way.
    internal bool ReadingWorkRunning() =>
        Volatile.Read(ref activity.ForegroundRuntimeOperations) > 0
        || Volatile.Read(ref boundaryRereadsRunning) > 0;

    internal static Func<bool> GiveWayWhen(Func<bool> holdsSharedDevice, Func<bool> readingRunning) =>
        () => holdsSharedDevice() && readingRunning();

    /// <summary>
    /// Any of these counts as giving way rather than an answer: the device was busy, this run's own
    /// cancellation fired, or the reasoner is out.
    /// </summary>
    internal static bool SuggestedTypeDesignGaveWay(Exception exception, CancellationToken work) =>
        exception is DocumentPipeline.ReasonerDeviceBusyException
        || (exception is OperationCanceledException && work.IsCancellationRequested)
        || AiReviewOutage.Is(exception);

    void NoteSuggestedTypeDesignOutage(Exception exception, CancellationToken work)
    {
        // Only a real outage is logged; a busy device or a cancelled call is not news to the
        // operator.
        if (exception is DocumentPipeline.ReasonerDeviceBusyException || work.IsCancellationRequested
            || !AiReviewOutage.Is(exception))
            return;
        var now = Environment.TickCount64;
        var noted = Interlocked.Read(ref suggestedTypeDesignOutageNoted);
        // At most one note per ten minutes; zero means none has been written yet.
        if (noted != 0 && now - noted < (long)SuggestedTypeDesignOutageNote.TotalMilliseconds) return;
        // If another thread stamped the time first, that thread writes the note and this one stays
        // quiet.
        if (Interlocked.CompareExchange(ref suggestedTypeDesignOutageNoted, now, noted) != noted) return;
        EngineLog.Write($"Suggested type fields: the reasoner is not answering; the design is tried again at a later listing, with no attempt used.");
    }

    /// <summary>
    /// The refund never takes the count below zero, and a missing key is stored as zero.
    /// </summary>
    internal static void GiveBackSuggestedTypeFieldDesign(ConcurrentDictionary<string, int> attempts, string attempt) =>
        attempts.AddOrUpdate(attempt, 0, (_, tries) => Math.Max(0, tries - 1));

    internal static async Task CancelWhenAsync(Func<bool> started, CancellationTokenSource work, TimeSpan? interval = null)
    {
        try
        {
            while (!work.IsCancellationRequested)
            {
                // A cancelled delay throws, which is caught below; disposal of the source after
                // the caller finishes is caught too.
                await Task.Delay(interval ?? TimeSpan.FromMilliseconds(500), work.Token).ConfigureAwait(false);
                if (started())
                {
                    work.Cancel();
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    internal static readonly TimeSpan LearningResumeDelay = TimeSpan.FromSeconds(60);

    internal static string DimensionKindFromReading(string value)
    {
        var reading = value.Trim();
        // A range joined by "to" is checked first, so "3 to 5" never counts as a dash range.
        if (Regex.IsMatch(reading, @"\d\s+to\s+\d", RegexOptions.IgnoreCase)) return "joined with the word \"to\"";
        if (Regex.IsMatch(reading, @"\d[-–—]\d")) return "joined with a dash";
        return reading.Length == 0 ? "" : "single value";
    }

    // The type's schema with the named field reading by the given instruction.
    internal static DocumentTypeSchema DesignedViewOfDocumentType(
        JobDocumentTypeDefinition type, string field, string reading) =>
        new(type.Name, [.. type.Fields.Select(item => new FieldSchema(
                item.Name, item.Kind, item.Required, item.ReadText, item.ReadBarcode,
                item.Description, item.Multiple, item.Id, item.SemanticId,
                item.BarcodeSymbology, item.BarcodeValuePrefix, item.ValuePattern, item.FormatExample,
                item.Name.Equals(field, StringComparison.OrdinalIgnoreCase) ? reading : item.ReadingInstruction,
                item.LearnedFromCount, item.ShiftLineItemColumns, item.RepairUnbalancedQuantity))],
            type.Description, type.Id,
            type.SchemaVersion, type.SemanticId);

    /// <summary>
    /// A zero timestamp means the step was never reached, so the elapsed time counts as zero.
    /// </summary>
    internal static long ElapsedMilliseconds(long from, long to) =>
        from != 0 && to != 0
            ? (long)System.Diagnostics.Stopwatch.GetElapsedTime(from, to).TotalMilliseconds
            : 0;

    internal static long Median(IEnumerable<long> values)
    {
        var ordered = values.Order().ToArray();
        // The upper middle value for an even count, e.g. 1, 3, 5, 9 gives 5; an empty sequence
        // throws.
        return ordered[ordered.Length / 2];
    }

    internal static string SuggestedTypeFieldDesignKey(string jobId, JobSuggestion card) =>
        $"{jobId}\u0001{card.Key}\u0001{card.ProposedLabel!.Trim().ToLowerInvariant()}";
}
