/*
 * Tests up to six alternative value patterns for one scalar field of a schema against documents
 * with known answers. Each candidate is swapped into a copy of the champion schema, and both
 * schemas read every search document through the supplied reader. The replay measurement then
 * decides which candidates pass, and the passing one with the highest AfterRight wins. Only that
 * winner is measured on the final partition, and only after the reserve callback accepts the final
 * ids. Champion readings are cached per document, and every reader call is counted into the
 * result.
 */
namespace ZaldaRen.DocumentEngine;

using System.IO;

/// <summary>Exact complete-field format corrections, still held against a fresh partition.</summary>
internal static class FieldFormatExperiment
{
    /// <summary>Finds an exact matched candidate before taking one secret validation measurement.</summary>
    internal static async Task<FieldFormatExperimentResult> RunAsync(
        DocumentTypeSchema champion, string fieldId,
        IReadOnlyList<string> proposal, IReadOnlyList<string> search, IReadOnlyList<string> final,
        IReadOnlyDictionary<string, string> fingerprints,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> truth,
        IReadOnlyList<FieldFormatCandidate> candidates,
        Func<string, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read,
        Func<FieldFormatCandidate, IReadOnlyList<string>, CancellationToken, Task<bool>> reserve,
        CancellationToken token = default,
        Func<string, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>>? readProduction = null,
        IReadOnlyDictionary<string, IReadOnlyList<LineItemRow>>? confirmedTables = null
    )
    {
        token.ThrowIfCancellationRequested();
        // The field array is copied, so later changes to the caller's array cannot alter the
        // champion that every challenge is built from.
        champion = champion with { Fields = champion.Fields.ToArray() };
        var searchIds = search.ToArray();
        var finalIds = final.ToArray();
        var all = proposal.Concat(searchIds).Concat(finalIds).ToArray();
        // Fingerprints and answers are copied into ordinal dictionaries, so ids compare exactly
        // whatever comparer the caller's dictionaries used.
        var sources = fingerprints
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal
            );
        var answers = truth
            .ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyDictionary<string, string>)pair.Value.ToDictionary(
                    value => value.Key,
                    value => value.Value,
                    StringComparer.Ordinal
                ),
                StringComparer.Ordinal
            );
        var tables = confirmedTables?.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<LineItemRow>)pair.Value.ToArray(), StringComparer.Ordinal);
        // Duplicate candidates are dropped before the limit of six is checked.
        var pool = candidates.Distinct().ToArray();
        // Each partition needs at least four ids, and the ids must be non-blank and unique across
        // all three partitions. The fingerprint map must hold exactly those ids, each with 64 hex
        // digits and a truth entry. No two documents may share a fingerprint, compared ignoring
        // case.
        if (proposal.Count < 4 || searchIds.Length < 4 || finalIds.Length < 4 ||
            all.Any(string.IsNullOrWhiteSpace) || all.Distinct(StringComparer.Ordinal).Count() != all.Length ||
            sources.Count != all.Length ||
            all.Any(id => !sources.TryGetValue(id, out var source) || source.Length != 64 ||
                source.All(Uri.IsHexDigit) is false || !answers.ContainsKey(id)) ||
            sources.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length ||
            pool.Length > 6)
            throw new InvalidDataException(
                "Format experiments require separate original proposal, search and final documents."
            );
        // Exactly one field must carry the target id and not be of kind line-items, so a missing
        // id and a duplicated id both throw.
        if (champion.Fields.Count(field => field.Id == fieldId && field.Kind.Equals(
                "line-items", StringComparison.OrdinalIgnoreCase) is false) != 1)
            throw new InvalidDataException(
                "The format experiment target must be a configured scalar field."
            );
        foreach (var candidate in pool)
        {
            if (string.IsNullOrWhiteSpace(candidate.Pattern) || candidate.Pattern.Length > 256)
                throw new InvalidDataException(
                    "The format candidate is invalid."
                );
            // Building the regex throws on a pattern that does not parse, so a bad candidate stops
            // the run before any reader call; the instance itself is discarded.
            _ = new System.Text.RegularExpressions.Regex(
                    candidate.Pattern,
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(100)
                );
            // Each challenge schema is also run once through the replay measurement with no
            // documents, still before any document is read.
            _ = ScalarReadingReplay.Measure(
                    champion, challenge(champion, fieldId, candidate), [], token
                );
        }
        // With four search documents and six candidates, the search costs 4 champion readings plus
        // 24 challenge readings, so this reaches 28.
        var calls = 0;
        // Each document is read with the champion once, however many candidates are tried on it.
        var baseline = new Dictionary<string, BarcodeBlindReading>(StringComparer.Ordinal);
        var productionBaseline = new Dictionary<string, ProductionLearningReading>(StringComparer.Ordinal);
        // The first production reading fixes the job context, and every later production reading
        // must report the same key.
        string? productionContext = null;
        async Task<ProductionLearningReading> readProductionVersion(string id, DocumentTypeSchema schema)
        {
            token.ThrowIfCancellationRequested();
            var actual = await readProduction!(id, schema, token); calls++;
            // A fingerprint that differs from the supplied one means the original changed, and the
            // whole experiment aborts.
            if (!sources[id].Equals(actual.SourceFingerprint, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(actual.ContextKey))
                throw new InvalidDataException("Production reading lost its original or job context identity.");
            productionContext ??= actual.ContextKey;
            if (productionContext != actual.ContextKey)
                throw new InvalidDataException("The production context changed between learning readings.");
            token.ThrowIfCancellationRequested(); return actual;
        }
        async Task<BarcodeBlindReading> readVersion(string id, DocumentTypeSchema schema)
        {
            token.ThrowIfCancellationRequested();
            var actual = await read(id, schema, token); calls++;
            if (!sources[id].Equals(actual.SourceFingerprint, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("An original changed during the format experiment.");
            token.ThrowIfCancellationRequested(); return actual;
        }
        // The result differs from the source only in the target field's pattern and example.
        static DocumentTypeSchema challenge(DocumentTypeSchema source, string id, FieldFormatCandidate candidate) =>
            source with
            {
                Fields = source.Fields.Select(field => field.Id != id ? field
                    : field with { ValuePattern = candidate.Pattern, FormatExample = candidate.Example }).ToArray()
            };
        async Task<BarcodeReplayMeasurement> measure(
            FieldFormatCandidate candidate, string[] partition)
        {
            var nextSchema = challenge(champion, fieldId, candidate);
            // A production reader, when given, replaces the blind reader entirely, and confirmed
            // tables reach the comparisons only on this path.
            if (readProduction is not null)
            {
                var productionPairs = new List<ProductionScalarComparison>();
                foreach (var id in partition)
                {
                    var before = productionBaseline.TryGetValue(id, out var saved)
                        ? saved
                        : productionBaseline[id] = await readProductionVersion(id, champion);
                    productionPairs.Add(new ProductionScalarComparison(
                        id, before, await readProductionVersion(id, nextSchema),
                        answers[id], tables is null ? null : tables.GetValueOrDefault(id)));
                }
                return ProductionScalarReplay.Measure(champion, productionPairs, token);
            }
            var pairs = new List<ScalarReadingReplayDocument>();
            foreach (var id in partition)
            {
                var before = baseline.TryGetValue(id, out var saved)
                    ? saved : baseline[id] = await readVersion(id, champion);
                pairs.Add(new ScalarReadingReplayDocument(
                    id, before, await readVersion(id, nextSchema), answers[id]));
            }
            return ScalarReadingReplay.Measure(champion, nextSchema, pairs, token);
        }
        var measured = new List<FieldFormatMeasurement>();
        FieldFormatMeasurement? winner = null;
        foreach (var candidate in pool)
        {
            // Candidates are measured on the search partition only, so no final id is read during
            // the search.
            var row = new FieldFormatMeasurement(candidate, await measure(candidate, searchIds));
            measured.Add(row);
            // A row must beat the winner's AfterRight strictly, so on a tie the candidate earlier
            // in the pool stays the winner.
            if (BarcodeFieldExperiment.Passes(row.Measurement, fieldId)
                && (winner is null || row.Measurement.AfterRight > winner.Measurement.AfterRight))
                winner = row;
        }
        // With no passing candidate, the final partition is never read.
        if (winner is null)
            return new FieldFormatExperimentResult(
                "search-held", null, measured.AsReadOnly(), null, calls
            )
                { TargetFieldId = fieldId };
        // Reservation comes before any final reading, and a refusal returns without measuring the
        // final partition.
        var reserved = await reserve(winner.Candidate, Array.AsReadOnly(finalIds), token);
        token.ThrowIfCancellationRequested();
        if (!reserved)
            return new FieldFormatExperimentResult(
                    "validation-already-reserved", winner.Candidate, measured.AsReadOnly(), null,
                    calls
                )
                { TargetFieldId = fieldId };
        // The final ids are absent from the search cache, so their champion readings are new calls
        // here.
        var validation = await measure(winner.Candidate, finalIds);
        return new FieldFormatExperimentResult(
                BarcodeFieldExperiment.Passes(validation, fieldId) ? "validated"
                    : "validation-held",
                winner.Candidate, measured.AsReadOnly(), validation, calls
            )
            { TargetFieldId = fieldId };
    }
}
