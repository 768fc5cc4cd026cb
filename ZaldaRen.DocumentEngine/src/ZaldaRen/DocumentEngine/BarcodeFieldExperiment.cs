/*
 * Runs a bounded trial of whether one schema field should be read from a printed barcode, choosing
 * among at most six symbology and prefix candidates. It first checks that the proposal, search and
 * final id partitions are disjoint and each has a distinct source fingerprint, then scores every
 * candidate on the search partition and keeps the best one that passes. It then asks the caller to
 * reserve the final partition for that winner, and only if that succeeds does it measure the
 * winner on the final documents. Two modes share this path: a replay mode through the read
 * delegate, and a production mode through readProduction that compares champion and challenger
 * readings. The local functions share the reading counters, the baseline cache and the captured
 * context key.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Stage 66: give a missing field strongly connected printed codes, in a bounded serial test.
/// </summary>
internal sealed record BarcodeExperimentResult(
    string Outcome,
    BarcodeReadingCandidate? Winner,
    IReadOnlyList<BarcodeCandidateMeasurement> Search,
    BarcodeReplayMeasurement? Validation,
    int DocumentsRead)
{
    /// <summary>
    /// Counts every call to a reader delegate, including rejected reads and, in production mode,
    /// each challenger read. For example, with 4 search ids and 2 candidates in production mode,
    /// this is 4 baseline plus 8 challenger calls, 12 in all, while DocumentsRead is 4.
    /// </summary>
    public int? ReaderInvocations { get; init; }

    // Stage 69.2: production records the adoption outcome for the
    // inversion journal (so a `validated` experiment that was in fact
    // blocked or rolled back leaves no durable inverted phase behind).
    // Synthetic runs have no promotion and leave this null.
    public bool? Adopted { get; init; }
}

/// <summary>
/// Holds the experiment driver and the pass rule that both search and validation use.
/// </summary>
internal static class BarcodeFieldExperiment
{
    /// <summary>
    /// Each of the three partitions must hold at least this many ids.
    /// </summary>
    internal const int SliceMinimum = 4;

    /// <summary>
    /// Returns one of the outcomes "no-candidates", "search-held", "validation-already-reserved",
    /// "validated" or "validation-held". Cancellation is checked around every read and around the
    /// reservation.
    /// </summary>
    public static async Task<BarcodeExperimentResult> RunAsync(
        DocumentTypeSchema champion,
        string fieldId,
        IReadOnlyList<string> proposalIds,
        IReadOnlyList<string> searchIds,
        IReadOnlyList<string> finalIds,
        IReadOnlyDictionary<string, string> sourceFingerprints,
        IReadOnlyList<BarcodeReadingCandidate> candidates,
        Func<string, CancellationToken, Task<BarcodeReplayDocument>> read,
        Func<BarcodeReadingCandidate, IReadOnlyList<string>, CancellationToken, Task<bool>> reserveFinal,
        CancellationToken cancellationToken = default,
        // Stage 69.2: on a labelled silver fixture the bounded replay is
        // not a feasible stand-in for production — this runs the full
        // extraction per document with the candidate as a scratch option
        // (nothing persists). Synthetic fixtures keep the cheap replay.
        Func<string, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction = null,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? confirmedValues = null,
        IReadOnlyDictionary<string, IReadOnlyList<LineItemRow>>? confirmedTables = null)
    {
        // ToArray gives the experiment its own field array, separate from the array the caller
        // passed in.
        champion = champion with { Fields = champion.Fields.ToArray() };
        var proposals = proposalIds.ToArray();
        var search = searchIds.ToArray();
        var final = finalIds.ToArray();
        // Ids are compared ordinally, so "a" and "A" count as two documents, but a blank id or any
        // id repeated within or across partitions is rejected.
        var measuredIds = proposals.Concat(search).Concat(final).ToArray();
        if (proposals.Length < SliceMinimum || search.Length < SliceMinimum || final.Length < SliceMinimum
            || measuredIds.Any(string.IsNullOrWhiteSpace) || measuredIds.Distinct(StringComparer.Ordinal).Count() != measuredIds.Length)
            throw new InvalidDataException("Barcode experiment needs disjoint proposal, search and final documents.");
        var sources = sourceFingerprints.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The count check together with the per-id lookup means the map holds exactly the measured
        // ids. Fingerprints must also differ ignoring case, so no two documents can share one
        // original.
        if (sources.Count != measuredIds.Length
            || measuredIds.Any(id => !sources.TryGetValue(id, out var value) || !ValidFingerprint(value))
            || sources.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != measuredIds.Length)
            throw new InvalidDataException("Barcode experiment needs distinct original-source fingerprints for every partition document.");
        // Duplicates are removed with the type's default equality before the budget of six is
        // checked.
        var frozen = candidates.Distinct().ToArray();
        if (frozen.Length > 6
            || frozen.Any(candidate => string.IsNullOrWhiteSpace(candidate.Symbology)))
            throw new InvalidDataException("Barcode experiment candidate budget or identity is invalid.");
        var readings = 0;
        var readerInvocations = 0;
        var measurements = new List<BarcodeCandidateMeasurement>();
        var measuredCandidates = measurements.AsReadOnly();
        cancellationToken.ThrowIfCancellationRequested();
        // Returns before any document is read.
        if (frozen.Length == 0)
            return new("no-candidates", null, measuredCandidates, null, readings) { ReaderInvocations = 0 };
        // No reads and no model: every candidate is scored on the same
        // deterministic grounds before any document is opened, so a
        // rejected candidate costs no reads, heat or time.
        foreach (var candidate in frozen)
            BarcodeFieldReplay.Measure(
                champion, fieldId, candidate.Symbology, candidate.Prefix,
                Array.Empty<BarcodeReplayDocument>(), cancellationToken);

        // Stage 69.2: the production-era trial context. Confirmed
        // evidence (scalars and tables) comes keyed by document; the
        // baselines form lazily in the search phase and are reused at
        // the final, so the final adds only the challenger's readings.
        Dictionary<string, IReadOnlyDictionary<string, string>>? answers =
            confirmedValues?.ToDictionary(pair => pair.Key, pair => (IReadOnlyDictionary<string, string>)
                pair.Value.ToDictionary(value => value.Key, value => value.Value, StringComparer.Ordinal), StringComparer.Ordinal);
        // Each document's confirmed rows are copied into an array of their own.
        Dictionary<string, IReadOnlyList<LineItemRow>>? tables =
            confirmedTables?.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<LineItemRow>)pair.Value.ToArray(), StringComparer.Ordinal);
        // MeasureProductionAsync relies on this check when it indexes answers with the
        // null-forgiving operator.
        if (readProduction is not null && (answers is null
            || measuredIds.Any(id => !answers.ContainsKey(id))))
            throw new InvalidDataException("Production barcode trials require confirmed scalar evidence for each document.");
        // Keeps one champion reading per id for the whole run, so each candidate after the first
        // pays only for its own challenger reads.
        var baseline = new Dictionary<string, ProductionLearningReading>(StringComparer.Ordinal);
        // Set by the first production reading; every later reading must carry the same key.
        string? context = null;
        // Replay mode reads the search documents once and measures every candidate against that
        // same list. Production mode reads per candidate inside MeasureProductionAsync.
        IReadOnlyList<BarcodeReplayDocument> documents = readProduction is null
            ? await ReadAsync(search)
            : Array.Empty<BarcodeReplayDocument>();
        BarcodeReadingCandidate? winner = null;
        BarcodeReplayMeasurement? best = null;
        foreach (var candidate in frozen)
        {
            var measured = readProduction is null
                ? BarcodeFieldReplay.Measure(champion, fieldId, candidate.Symbology, candidate.Prefix, documents, cancellationToken)
                : await MeasureProductionAsync(candidate, search);
            measurements.Add(new(candidate, measured));
            // A later candidate only displaces the current winner if its AfterRight is strictly
            // greater. If A and B both pass with AfterRight 7, A keeps the win because it came
            // first.
            if (Passes(measured, fieldId) && (best is null || measured.AfterRight > best.AfterRight))
            { winner = candidate; best = measured; }
        }
        if (winner is null)
            return new("search-held", null, measuredCandidates, null, readings) { ReaderInvocations = readerInvocations };

        cancellationToken.ThrowIfCancellationRequested();
        // Only the search winner is offered for reservation, and the final documents stay unread
        // until the reservation succeeds.
        var reservedFinal = await reserveFinal(
            winner, Array.AsReadOnly(final), cancellationToken);
        // Stage 69.1: a caller that cancels while the gate is settling must
        // not receive a result as if nothing happened — the typed workflow
        // result belongs to an already-withdrawn command.
        cancellationToken.ThrowIfCancellationRequested();
        // A refused reservation still reports the winner, but gives no validation measurement.
        if (!reservedFinal)
            return new("validation-already-reserved", winner, measuredCandidates, null, readings)
                { ReaderInvocations = readerInvocations };
        // The final ids are disjoint from the search ids, so this reads new documents in both
        // modes.
        var validation = readProduction is null
            ? BarcodeFieldReplay.Measure(champion, fieldId, winner.Symbology, winner.Prefix, await ReadAsync(final), cancellationToken)
            : await MeasureProductionAsync(winner, final);
        return new(Passes(validation, fieldId) ? "validated" : "validation-held",
            winner, measuredCandidates, validation, readings) { ReaderInvocations = readerInvocations };

        // Only the trial field changes in the challenger, which gains barcode reading with the
        // candidate's symbology and prefix. All other fields are carried over unchanged.
        async Task<BarcodeReplayMeasurement> MeasureProductionAsync(BarcodeReadingCandidate candidate, string[] ids)
        {
            var challenger = champion with
            {
                Fields = champion.Fields.Select(field => field.Id != fieldId ? field : field with
                {
                    ReadBarcode = true,
                    BarcodeSymbology = candidate.Symbology,
                    BarcodeValuePrefix = candidate.Prefix
                }).ToArray()
            };
            var pairs = new List<ProductionScalarComparison>();
            foreach (var id in ids)
            {
                if (!baseline.TryGetValue(id, out var old))
                {
                    baseline[id] = old = await ReadProductionAsync(id, champion);
                    readings++;
                }
                // Each comparison pairs the cached champion reading with a fresh challenger
                // reading and that document's confirmed values. Its table rows are null when none
                // were given.
                pairs.Add(new(id, old, await ReadProductionAsync(id, challenger),
                    answers![id], tables?.GetValueOrDefault(id)));
            }
            // Scores the comparisons against the unchanged champion schema.
            return ProductionScalarReplay.Measure(champion, pairs, cancellationToken);
        }

        async Task<ProductionLearningReading> ReadProductionAsync(string id, DocumentTypeSchema schema)
        {
            cancellationToken.ThrowIfCancellationRequested();
            readerInvocations++;
            var reading = await readProduction!(id, schema, cancellationToken);
            // Stage 69.1: a cancellation that lands while a losing overlap
            // write is still settling must not look like a read failure —
            // the original token still says "the caller withdrew this".
            cancellationToken.ThrowIfCancellationRequested();
            // The returned fingerprint must match the partitioned one, ignoring case, and the
            // reading must carry a non-blank context key.
            if (!sources[id].Equals(reading.SourceFingerprint, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(reading.ContextKey))
                throw new InvalidDataException("Production barcode reading lost its original or context identity.");
            context ??= reading.ContextKey;
            if (context != reading.ContextKey)
                throw new InvalidDataException("The production context changed between barcode readings.");
            return reading;
        }

        // Each document must pass three identity checks in order: the same id, the same declared
        // fingerprint, and a fingerprint recomputed from its pages that matches.
        async Task<IReadOnlyList<BarcodeReplayDocument>> ReadAsync(string[] ids)
        {
            var result = new List<BarcodeReplayDocument>();
            foreach (var id in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                readerInvocations++;
                var document = await read(id, cancellationToken);
                if (document.DocumentId != id)
                    throw new InvalidDataException("Barcode experiment reader returned a different document.");
                if (!string.Equals(document.SourceFingerprint, sources[id], StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Barcode experiment source changed after partitioning.");
                if (!string.Equals(await BarcodeSourceIdentity.ComputeAsync(document.Pages, cancellationToken), sources[id],
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Barcode experiment original bytes no longer match its source identity.");
                // Only documents that pass every check add to readings, while readerInvocations
                // was already counted before the call.
                readings++;
                result.Add(document);
            }
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
    }

    /// <summary>
    /// Accepts exactly 64 hexadecimal characters in either letter case.
    /// </summary>
    static bool ValidFingerprint(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Builds the summary text. When losses exist, it also states how many values went from wrong
    /// to right, in line with the four-to-one rule in Passes.
    /// </summary>
    internal static string LostSentence(BarcodeReplayMeasurement measured) =>
        measured.Regressions + measured.NewWarningsOnCorrectValues == 0
        ? "no previously correct values lost or new warnings on correct values"
        : $"{measured.Regressions} previously correct value(s) lost and {measured.NewWarningsOnCorrectValues} new warning(s) on correct values, " +
          $"paid for by {measured.Answers.Count(answer => !answer.BeforeRight && answer.AfterRight)} put right (four for each)";

    /// <summary>
    /// A measurement passes when no field or table is left unmeasured, every reported table is
    /// preserved, and values put right number at least four times the regressions plus new
    /// warnings. The trial field also needs at least 4 answers, at least 2 of them right before,
    /// and more right after than before. For example, 1 regression needs 4 fixes, and 5 answers
    /// with 2 right before and 3 right after pass the field test.
    /// </summary>
    internal static bool Passes(BarcodeReplayMeasurement measured, string fieldId)
    {
        var story = measured.Answers.Where(answer => answer.FieldId == fieldId).ToArray();
        // Counts fixes across every field, not only the trial field.
        var wrong = measured.Answers.Count(answer => !answer.BeforeRight && answer.AfterRight);
        return measured.UnconfirmedFields == 0
            && measured.UnmeasuredTables == 0
            && wrong >= 4 * (measured.Regressions + measured.NewWarningsOnCorrectValues)
            && (measured.Tables?.All(table => table.Preserved) ?? true)
            && story.Length >= 4
            && story.Count(answer => answer.BeforeRight) >= 2
            && story.Count(answer => answer.AfterRight) > story.Count(answer => answer.BeforeRight);
    }
}
