/*
 * Mines improvement suggestions for a job from verified page-boundary rows and verified field
 * values. Each miner returns SuggestionCandidateDraft records that carry a key, kind, title,
 * explanation, support count, precision, a JSON payload and JSON evidence. The barcode,
 * continuation and field-format miners first split their observations with HeldOut.Split. They
 * learn candidates on one part and test them on the other, and any held-out contradiction drops a
 * candidate. The separator-sheet miner needs no split: it counts pages whose barcode or
 * break-sheet text matches ReservedSeparatorBarcode, and all evidence lists are capped at twelve
 * entries.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.DocumentEngine;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private IReadOnlyList<SuggestionCandidateDraft> MineBoundaryBarcodeSuggestions(JobDefinition job,
        IReadOnlyList<BoundaryObservationRow> rows)
    {
        // Every row whose VerifiedStart has a value is kept, whether true (a confirmed start) or
        // false (a confirmed continuation), together with the barcodes read from its right page's
        // features.
        var confirmedStarts = new List<VerifiedBoundaryBarcodeObservation>();
        foreach (var row in rows)
        {
            if (row.VerifiedStart is { } isStart)
                confirmedStarts.Add(new VerifiedBoundaryBarcodeObservation(
                    row.BatchId, row.RightPageNumber, isStart, ReadRightPageBarcodes(row.FeaturesJson)));
        }
        // If the split yields no pair, nothing is mined; otherwise candidates is the learning part
        // and confirmation the held-out part.
        if (HeldOut.Split(confirmedStarts, 1) is not var (candidates, confirmation)) return [];
        IReadOnlyList<VerifiedBoundaryBarcodeObservation> evidence = candidates;
        // Only start pages from the learning part supply patterns, and barcodes whose value gives
        // no boundary prefix are dropped.
        List<(VerifiedBoundaryBarcodeObservation Page, BoundaryBarcode Barcode, string Prefix)> pageBarcodes = evidence
            .Where(item => item.IsStart)
            .SelectMany(item => item.Barcodes.Select(barcode => (item, barcode, Prefix: DeriveBoundaryPrefix(barcode.Value))))
            .Where(item => item.Prefix is not null)
            .ToList();
        var suggestions = new List<SuggestionCandidateDraft>();
        // Patterns are keyed by lowercased symbology plus derived prefix, so one pattern gathers
        // barcodes from many pages.
        foreach (var group in pageBarcodes.GroupBy(item => (item.Barcode.Symbology.ToLowerInvariant(), Prefix: item.Prefix!), StringTupleComparer.Instance))
        {
            // Support counts distinct pages, so two matching barcodes on one page count once; at
            // least three pages are required.
            int support = group.Select(item => (item.Page.BatchId, item.Page.RightPageNumber)).Distinct().Count();
            if (support < 3) continue;
            string symbology = group.First().Barcode.Symbology;
            // A page carries the pattern if any of its barcodes matches the group's symbology and
            // re-derived prefix, ignoring case.
            bool CarriesPattern(VerifiedBoundaryBarcodeObservation page) => page.Barcodes.Any(barcode =>
                barcode.Symbology.Equals(group.Key.Item1, StringComparison.OrdinalIgnoreCase)
                && string.Equals(DeriveBoundaryPrefix(barcode.Value), group.Key.Item2, StringComparison.OrdinalIgnoreCase));
            // A pattern found on any verified continuation page, in either part, is rejected
            // outright.
            if (confirmedStarts.Any(item => !item.IsStart && CarriesPattern(item))) continue;
            if (evidence.Where(item => !item.IsStart).Count(CarriesPattern) > 0) continue;
            // The held-out part must show at least one start carrying the pattern and no
            // continuation carrying it.
            int holdoutSupport = confirmation.Count(item => item.IsStart && CarriesPattern(item));
            int falseStarts = confirmation.Count(item => !item.IsStart && CarriesPattern(item));
            if (falseStarts > 0 || holdoutSupport == 0) continue;
            // Because falseStarts is zero here, precision always works out to 1, e.g. 2 / (2 + 0).
            double precision = holdoutSupport / (double)(holdoutSupport + falseStarts);
            if (precision < SeparationPrecisionFloor) continue;
            string symbologyKey = symbology.ToLowerInvariant();
            string prefixKey = group.Key.Item2;
            // The key is fully lowercased; support is the learning-part page count while precision
            // comes from the held-out check.
            suggestions.Add(new SuggestionCandidateDraft(
                $"boundary-barcode:{symbologyKey}:{prefixKey.ToLowerInvariant()}",
                "boundary-barcode",
                $"Start documents at {symbology} {prefixKey}…",
                $"{support} confirmed document starts carried this barcode pattern, with no confirmed continuation-page conflicts.",
                support,
                precision,
                TargetTypeId: null!,
                TargetFieldId: null,
                PayloadJson: JsonSerializer.Serialize(new BoundaryBarcodeSuggestionPayload(symbology, prefixKey), _json),
                EvidenceJson: JsonSerializer.Serialize(
                    group.Take(12).Select(item => new { BatchId = item.Page.BatchId, PageNumber = item.Page.RightPageNumber, Value = item.Barcode.Value }), _json)));
        }
        return suggestions;
    }

    /// <summary>
    /// Keeps both verified starts and verified continuations, but only those whose right-page
    /// header gives at least ProfileTermsNeeded terms.
    /// </summary>
    private static IReadOnlyList<VerifiedBoundaryOpeningObservation> ReadVerifiedOpenings(IReadOnlyList<BoundaryObservationRow> rows)
    {
        var openings = new List<VerifiedBoundaryOpeningObservation>();
        foreach (var row in rows)
        {
            if (row.VerifiedStart is not { } isStart) continue;
            var terms = ReadRightPageHeaderTerms(row.FeaturesJson);
            if (terms.Count < ProfileTermsNeeded) continue;
            openings.Add(new VerifiedBoundaryOpeningObservation(row.BatchId, row.RightPageNumber, isStart, terms));
        }
        return openings;
    }

    private IReadOnlyList<SuggestionCandidateDraft> MineSeparatorSheetSuggestions(
        JobDefinition job,
        IReadOnlyList<BoundaryObservationRow> rows)
    {
        // A job that already separates on zaldaren-separator sheets gets no separator suggestion.
        if (job.SeparationMode.Equals("zaldaren-separator", StringComparison.OrdinalIgnoreCase)) return [];
        var hits = new List<(string BatchId, int PageNumber)>();
        foreach (var row in rows)
        {
            // A matching barcode (trimmed) counts first; break-sheet text is consulted only when
            // no barcode matches, and that text is not trimmed.
            bool structured = ReadRightPageBarcodes(row.FeaturesJson)
                .Any(barcode => ReservedSeparatorBarcode.IsMatch(barcode.Value.Trim()));
            if (!structured)
            {
                string? text = ReadRightPageBreakSheet(row.FeaturesJson);
                if (text is null || !ReservedSeparatorBarcode.IsMatch(text)) continue;
            }
            hits.Add((row.BatchId, row.RightPageNumber));
        }
        // Support counts distinct pages, while evidence takes the first twelve hits as recorded;
        // with support 1 the text reads "1 scanned page carried".
        int support = hits.Select(hit => (hit.BatchId, hit.PageNumber)).Distinct().Count();
        if (support < 1) return [];
        const string key = "separator-sheet";
        string title = "Separate documents on your " + EngineText.SeparatorSheet + "s";
        // Exactly one suggestion is returned, with precision fixed at 1.0 and "separator-sheet" as
        // both key and kind.
        return new[]
        {
            new SuggestionCandidateDraft(
                key, key, title,
                $"{support} scanned page{(support == 1 ? "" : "s")} carried a {EngineText.SeparatorSheet}, but this job does not separate on them yet. Turning it on makes each sheet begin a new document.",
                support, 1.0,
                TargetTypeId: null!, TargetFieldId: null,
                PayloadJson: JsonSerializer.Serialize(new SeparatorSheetSuggestionPayload(support), _json),
                EvidenceJson: JsonSerializer.Serialize(
                    hits.Take(12)
                        .Select(hit => new { BatchId = hit.BatchId, PageNumber = hit.PageNumber }), _json)),
        };
    }

    private IReadOnlyList<SuggestionCandidateDraft> MineBoundaryContinuationSuggestions(JobDefinition job,
        IReadOnlyList<BoundaryObservationRow> rows)
    {
        // Continuation lessons are mined only for jobs in automatic separation mode.
        if (!job.SeparationMode.Equals("automatic", StringComparison.OrdinalIgnoreCase)) return [];
        // Gap answers are split so lessons are learned on one part and tested on the held-out
        // part.
        if (HeldOut.Split(ReadGapAnswers(rows), 1) is not var (learningBoundaries, holdoutBoundaries)) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var suggestions = new List<SuggestionCandidateDraft>();
        foreach (var lesson in BoundaryContinuationLessons.Find(learningBoundaries, false))
        {
            // A lesson is supported by held-out continuations it covers at the 0.5 level, and a
            // single refuting held-out start or zero support discards it.
            int support = holdoutBoundaries.Count(item => !item.IsStart && lesson.Covers(item, 0.5));
            int falseStarts = holdoutBoundaries.Count(item => item.IsStart && lesson.RefutedBy(item));
            if (falseStarts > 0 || support == 0) continue;
            double precision = support / (double)(support + falseStarts);
            string fingerprint = lesson.Fingerprint();
            // Duplicates are removed by fingerprint after the held-out test, so the first passing
            // lesson with a given fingerprint is kept.
            if (!seen.Add(fingerprint)) continue;
            var profile = lesson.ToProfile("continuation-" + fingerprint);
            // The draft's support is the lesson's own Support rather than the held-out count, and
            // title and text change when the lesson involves a page before it.
            suggestions.Add(new SuggestionCandidateDraft(
                "boundary-continuation:" + fingerprint,
                "boundary-continuation",
                lesson.Before is null
                    ? "Stop splitting this recurring page layout"
                    : "Stop splitting this layout from the page before it",
                lesson.Before is null
                    ? $"{lesson.Support} pages with this layout were corrected back into the document above them, with no corrected document start sharing it."
                    : $"{lesson.Support} pages with this layout were corrected back into the document above them after the same kind of page, with no corrected document start after that kind of page.",
                lesson.Support,
                precision,
                TargetTypeId: null!,
                TargetFieldId: null,
                PayloadJson: JsonSerializer.Serialize(new BoundaryContinuationSuggestionPayload(
                    profile.Id,
                    profile.ContinuationTerms,
                    profile.SupportCount,
                    profile.Pair,
                    profile.SharedIdentifier), _json),
                EvidenceJson: JsonSerializer.Serialize(
                    lesson.Cluster.Take(12).Select(item => new { BatchId = item.BatchId, PageNumber = item.Page }), _json)));
        }
        return suggestions;
    }

    private IReadOnlyList<SuggestionCandidateDraft> MineFieldFormatSuggestions(JobDefinition job,
        IReadOnlyList<VerifiedFieldValueRow> rows,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, DocumentResult>> documentsByBatch)
    {
        // A value becomes an observation only if its document is found and its type resolves. Its
        // field must match by name ignoring case, have no ValuePattern yet and pass
        // CanLearnIdentifierFormat. The value must also yield a shape, and it is stored trimmed.
        var observations = new List<VerifiedFieldFormatObservation>();
        foreach (var row in rows)
        {
            var document = FindMinedDocument(documentsByBatch, row.BatchId, row.DocumentId);
            if (document is null) continue;
            var type = ResolveJobType(job, document);
            var field = type?.Fields.FirstOrDefault(item => item.Name.Equals(row.FieldName, StringComparison.OrdinalIgnoreCase));
            if (type is null || field is null || !string.IsNullOrWhiteSpace(field.ValuePattern) || !CanLearnIdentifierFormat(field)) continue;
            var shape = TryBuildValueShape(row.VerifiedValue);
            if (shape is null) continue;
            observations.Add(new VerifiedFieldFormatObservation(
                type.Id, field.Id, field.Name, row.BatchId, document.Id, row.VerifiedValue.Trim(), shape.Pattern, shape.Example));
        }

        var suggestions = new List<SuggestionCandidateDraft>();
        // Each type and field pair is split and judged on its own.
        foreach (var group in observations.GroupBy(item => (item.TypeId, item.FieldId), StringTupleComparer.Instance))
        {
            var candidates = group.ToList();
            if (HeldOut.Split(candidates, 1) is not var (learningValues, holdoutValues)) continue;
            // collected is the number of distinct documents in the learning part and serves as the
            // denominator of learning precision.
            int collected = learningValues.Select(item => (item.BatchId, item.DocumentId)).Distinct().Count();
            foreach (var patternGroup in learningValues.GroupBy(item => item.Pattern, StringComparer.Ordinal))
            {
                // Example: four learning documents with pattern P holding values A, A, B, C give
                // support 4 and three distinct values. If they are all the learning documents,
                // precision is 4/4 = 1.
                int support = patternGroup.Select(item => (item.BatchId, item.DocumentId)).Distinct().Count();
                int distinctExamples = patternGroup.Select(item => item.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                double learningPrecision = collected == 0 ? 0 : support / (double)collected;
                if (support < 4 || distinctExamples < 3 || learningPrecision < PrecisionFloor) continue;
                // Held-out precision counts matching values rather than documents, over every
                // held-out value for this field.
                double holdoutPrecision = holdoutValues.Count(item => string.Equals(item.Pattern, patternGroup.Key, StringComparison.Ordinal)) / (double)holdoutValues.Count;
                if (holdoutPrecision < PrecisionFloor) continue;
                // Any learning or held-out value with another pattern rejects this one, so only a
                // pattern shared by every observed value of the field survives.
                if (candidates.Any(item => !string.Equals(item.Pattern, patternGroup.Key, StringComparison.Ordinal))) continue;
                var first = patternGroup.First();
                // The key uses a hex SHA-256 prefix of the pattern, cut to
                // 16 characters, so it stays short and stable for the same
                // pattern.
                string patternHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(patternGroup.Key))).Substring(0, 16).ToLowerInvariant();
                // Field-format drafts target the type and field ids and report held-out precision,
                // with the pattern and one example in the payload.
                suggestions.Add(new SuggestionCandidateDraft(
                    $"field-format:{first.TypeId}:{first.FieldId}:{patternHash}", "field-format",
                    "Check " + first.FieldName + " format",
                    $"{support} confirmed values shared the same letter, number, and separator pattern.",
                    support, holdoutPrecision, first.TypeId, first.FieldId,
                    JsonSerializer.Serialize(new FieldFormatSuggestionPayload(first.TypeId, first.FieldId, patternGroup.Key, first.Example), _json),
                    JsonSerializer.Serialize(
                        patternGroup.Take(12).Select(item => new { item.BatchId, item.DocumentId, item.Value }), _json)));
            }
        }
        return suggestions;
    }
}
