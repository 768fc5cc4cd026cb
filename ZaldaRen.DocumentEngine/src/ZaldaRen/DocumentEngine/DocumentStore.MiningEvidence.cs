/*
 * Turns stored page-feature JSON, OCR page lines and SQLite field observations into evidence for
 * learning boundaries and field values. Feature readers parse the "right" and "left" page objects
 * of a row's features JSON and fall back to empty or null results when the JSON cannot be parsed.
 * The page reader first builds a shared map of header terms keyed by batch and page, then pairs
 * each right page with the terms of the page before it. Field helpers locate the one page line
 * that backs a value, or turn an identifier value into a regex shape. The query methods and the
 * batch index supply verified examples and fast document lookup.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Works in two passes so that every page seen anywhere in the rows, as a right or a left page,
    /// is known before any page-before terms are computed. Pages are keyed by batch and page
    /// number.
    /// </summary>
    private static IReadOnlyList<(
        BoundaryObservationRow Row,
        IReadOnlySet<string> PageTerms,
        IReadOnlySet<string> PageBeforeTerms)> ReadGapPages(
        IReadOnlyList<BoundaryObservationRow> rows)
    {
        var known = new Dictionary<(string, int), IReadOnlySet<string>>();
        foreach (var row in rows)
        {
            // Right-page readings use the indexer and left-page readings use TryAdd, so a
            // right-page reading always replaces a left one for the same page. For example, a left
            // header on row A and a right header on row B for page 6 keep row B's terms.
            var right = ReadPageHeaderTerms(row.FeaturesJson, "right");
            if (right is { } rightHeader)
                known[(row.BatchId, row.RightPageNumber)] = rightHeader.Item2;

            // When the left header carries no page number it is taken to be the page just before
            // the right page. For example, right page 7 gives a left page of 6.
            var left = ReadPageHeaderTerms(row.FeaturesJson, "left");
            if (left is { } leftHeader)
                known.TryAdd(
                    (row.BatchId, leftHeader.Item1 ?? row.RightPageNumber - 1),
                    leftHeader.Item2);
        }

        var pages = new List<(BoundaryObservationRow, IReadOnlySet<string>, IReadOnlySet<string>)>();
        foreach (var row in rows)
        {
            // Rows whose own right page has no terms, or fewer than ProfileTermsNeeded, are
            // dropped rather than returned with empty sets.
            if (!known.TryGetValue((row.BatchId, row.RightPageNumber), out var pageTerms)
                || pageTerms.Count < ProfileTermsNeeded)
            {
                continue;
            }

            // A page-before value stored in the features wins. Otherwise the detector gets a
            // lookup into the map built above, and that lookup returns null for pages of the batch
            // that were never seen.
            var pageBeforeTerms = ReadStoredPageBefore(row.FeaturesJson)
                ?? DocumentBoundaryDetector.PageBeforeTerms(
                    row.RightPageNumber,
                    page => known.TryGetValue((row.BatchId, page), out var terms) ? terms : null);
            pages.Add((row, pageTerms, pageBeforeTerms));
        }

        return pages;
    }

    /// <summary>
    /// Returns the trimmed right.breakSheet string. It returns null when the property is missing,
    /// is not a string, or when the JSON cannot be parsed.
    /// </summary>
    private static string? ReadRightPageBreakSheet(string featuresJson)
    {
        try
        {
            using var document = JsonDocument.Parse(featuresJson);
            return document.RootElement.TryGetProperty("right", out var page)
                && page.TryGetProperty("breakSheet", out var breakSheet)
                && breakSheet.ValueKind == JsonValueKind.String
                ? breakSheet.GetString()?.Trim()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads right.barcodes and accepts both camel-case and Pascal-case keys for symbology and
    /// value. Any entry missing either key, or holding an empty string for it, is dropped.
    /// </summary>
    private static IReadOnlyList<BoundaryBarcode> ReadRightPageBarcodes(
        string featuresJson)
    {
        try
        {
            using var document = JsonDocument.Parse(featuresJson);
            if (!document.RootElement.TryGetProperty("right", out var page)
                || !page.TryGetProperty("barcodes", out var barcodes)
                || barcodes.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            return barcodes.EnumerateArray()
                .Select(item =>
                {
                    var symbology = item.TryGetProperty("symbology", out var first)
                        ? first.GetString()
                        : item.TryGetProperty("Symbology", out var second)
                            ? second.GetString()
                            : null;
                    var value = item.TryGetProperty("value", out var text)
                        ? text.GetString()
                        : item.TryGetProperty("Value", out var capital)
                            ? capital.GetString()
                            : null;
                    // Missing values become empty strings here, so the filter that follows can
                    // drop them.
                    return new BoundaryBarcode(symbology ?? "", value ?? "");
                })
                .Where(item => item.Symbology.Length > 0 && item.Value.Length > 0)
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The match must start with a letter and then take 1 to 15 more letters, underscores or
    /// hyphens, so a prefix is 2 to 16 characters long. For example, " INV-2024" gives "INV-",
    /// while "A1" gives null because a digit follows the first letter.
    /// </summary>
    internal static string? DeriveBoundaryPrefix(string value)
    {
        var match = Regex.Match(
            value.Trim(),
            @"^[\p{L}][\p{L}_-]{1,15}");
        return match.Success && match.Value.Any(char.IsLetter) ? match.Value : null;
    }

    /// <summary>
    /// Finds the single line on the page that backs a field value. An empty result means no line
    /// was found or the value is ambiguous, with two or more matches. Saved evidence indexes are
    /// returned as they are, before any search.
    /// </summary>
    private static IReadOnlyList<int> AnchorLines(PageResult page, FieldResult field)
    {

        if (field.EvidenceLineIndexes is { Count: > 0 } saved) return saved;
        // This path is taken only for date fields whose canonical value, or raw value when there
        // is none, is an ISO yyyy-MM-dd date. Other date fields fall through to the text match
        // below.
        if (string.Equals(field.FieldKind, "date", StringComparison.OrdinalIgnoreCase)
            && DateOnly.TryParseExact(
                field.CanonicalValue ?? field.Value,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var canonicalDate))
        {

            var dateLines = new List<int>();
            for (var index = 0; index < page.Lines.Count; index++)
            {
                var text = page.Lines[index].Text;
                // A composite date header gives exactly one candidate for the line. Otherwise the
                // regex collects ISO or slash-separated dates that are not joined to letters,
                // digits, underscores, dots, slashes or hyphens.
                var composite = LayoutFieldMapper.ParseCompositeDateHeader(text);
                var tokens = composite == null
                    ? Regex.Matches(
                        text,
                        @"(?<![\p{L}\p{N}_./-])(?:\d{4}-\d{1,2}-\d{1,2}|\d{1,2}/\d{1,2}/\d{4})(?![\p{L}\p{N}_./-])")
                        .Select(token => token.Value)
                    : new []{ composite.Date };
                foreach (var candidate in tokens)
                {
                    if (DateOnly.TryParseExact(
                            candidate,
                            JobDateOrder.Formats(AnchorDateFormats),
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out var parsed)
                        && parsed == canonicalDate)
                    {
                        dateLines.Add(index);
                    }

                    // Matching tokens are counted, not lines, so two matches return an empty
                    // result even when both are on the same line.
                    if (dateLines.Count > 1) return Array.Empty<int>();
                }
            }

            return dateLines;
        }

        // Whole lines are compared with the value after whitespace is removed and case is ignored.
        // A normalized value shorter than 3 characters is judged too weak to anchor and returns
        // nothing.
        var target = NormalizeEvidenceValue(field.Value);
        if (target.Length < 3) return Array.Empty<int>();

        var matches = new List<int>();
        for (var index = 0; index < page.Lines.Count; index++)
        {
            if (NormalizeEvidenceValue(page.Lines[index].Text)
                .Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(index);
            }

            if (matches.Count > 1) return Array.Empty<int>();
        }

        // When no line matches exactly, the unique-line lookups in LayoutFieldMapper are tried,
        // the printed-value one first and then the diacritic one. Either of them can give one
        // line.
        return matches.Count > 0
            ? matches
            : (LayoutFieldMapper.UniquePrintedValueLine(page, field.Value)
              ?? LayoutFieldMapper.UniqueDiacriticTextLine(page, field.Value)) is { } typoFallback
                ? new[] { typoFallback }
                : (IReadOnlyList<int>)Array.Empty<int>();
    }

    /// <summary>
    /// Removes every whitespace run, so "12 345" and "12345" compare as equal.
    /// </summary>
    private static string NormalizeEvidenceValue(string value) =>
        Regex.Replace(value.Trim(), @"[\s\u00a0]+", "");

    /// <summary>
    /// Returns the right page's opening terms trimmed and lowercased in an ordinal set. Blank,
    /// non-string, missing or unparsable terms give an empty set.
    /// </summary>
    private static IReadOnlySet<string> ReadRightPageOpeningTerms(string featuresJson)
    {
        try
        {
            using var document = JsonDocument.Parse(featuresJson);
            return document.RootElement.TryGetProperty("right", out var page)
                   && page.TryGetProperty("openingTerms", out var terms)
                   && terms.ValueKind == JsonValueKind.Array
                ? terms.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item!.Trim().ToLowerInvariant())
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, identifier and barcode fields always qualify. Text
    /// fields qualify only when the name contains a whole word such as number, no, id, code,
    /// reference or account, matched without regard to case. For example, text "Account Number"
    /// qualifies and text "Name" does not.
    /// </summary>
    private static bool CanLearnIdentifierFormat(JobFieldDefinition field)
    {
        return field.Kind.Equals("identifier", StringComparison.OrdinalIgnoreCase)
               || field.Kind.Equals("barcode", StringComparison.OrdinalIgnoreCase)
               || field.Kind.Equals("text", StringComparison.OrdinalIgnoreCase)
               && Regex.IsMatch(field.Name, @"(?i)\b(?:number|no\.?|id|code|reference|account)\b");
    }

    /// <summary>
    /// Builds an anchored regex that keeps the length of each letter or digit run. It collapses
    /// whitespace runs to \s+ and keeps any other character as an escaped literal. For example,
    /// "AB-1234" gives ^\p{L}{2}-\d{4}$ and "A1B" gives ^\p{L}\d\p{L}$.
    /// </summary>
    private static ValueShape? TryBuildValueShape(string value)
    {
        var normal = value.Trim();
        // Trimmed values outside 3 to 64 characters give no shape.
        if (normal.Length is < 3 or > 64) return null;

        var pattern = new StringBuilder("^");
        var hasLetter = false;
        var hasDigit = false;
        var hasSymbol = false;

        for (var index = 0; index < normal.Length;)
        {
            var character = normal[index];
            if (char.IsLetter(character))
            {
                var end = index + 1;
                while (end < normal.Length && char.IsLetter(normal[end])) end++;
                var count = end - index;
                pattern.Append(@"\p{L}").Append(count == 1 ? "" : $"{{{count}}}");
                hasLetter = true;
                index = end;
                continue;
            }

            if (char.IsDigit(character))
            {
                var end = index + 1;
                while (end < normal.Length && char.IsDigit(normal[end])) end++;
                var count = end - index;
                pattern.Append(@"\d").Append(count == 1 ? "" : $"{{{count}}}");
                hasDigit = true;
                index = end;
                continue;
            }

            if (char.IsWhiteSpace(character))
            {
                while (index < normal.Length && char.IsWhiteSpace(normal[index])) index++;
                pattern.Append(@"\s+");
                continue;
            }

            pattern.Append(Regex.Escape(character.ToString()));
            hasSymbol = true;
            index++;
        }

        pattern.Append('$');
        // A shape needs a digit together with a letter or a symbol. Values made only of digits, or
        // only of letters, return null.
        return hasDigit && (hasLetter || hasSymbol)
            ? new ValueShape(pattern.ToString(), normal)
            : null;
    }

    /// <summary>
    /// Returns observations of every field for the job. Verified rows that TeachesField accepts
    /// come first, newest verified_at first.
    /// </summary>
    public IReadOnlyList<FieldValueExample> GetFieldValueExamples(
        string jobId,
        int limit)
    {
        using var guard = Enter(nameof(GetFieldValueExamples));
        using var command = _connection.CreateCommand();
        // The subquery works out taught once per row. The outer select uses it to hide the
        // verification columns of untaught rows as nulls, while ORDER BY still sorts on the raw
        // verified_at.
        command.CommandText = $"""
            SELECT batch_id, document_id, field_name, predicted_value, predicted_confidence,
                   CASE WHEN taught THEN verified_value END, CASE WHEN taught THEN canonical_value END,
                   CASE WHEN taught THEN validation_status END, CASE WHEN taught THEN verification_source END,
                   CASE WHEN taught THEN verified_at END, features_json
            FROM (SELECT *, {TeachesField("field_value_observations", "$jobId")} AS taught FROM field_value_observations WHERE job_id = $jobId)
            ORDER BY CASE WHEN verified_value IS NULL OR NOT taught THEN 1 ELSE 0 END, verified_at DESC, batch_id DESC, document_id, field_name
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The limit is clamped, so 0 becomes 1 and 10000 becomes 5000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));

        using var reader = command.ExecuteReader();
        var examples = new List<FieldValueExample>();
        while (reader.Read())
        {
            examples.Add(new FieldValueExample(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetDouble(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : DateTimeOffset.Parse(
                    reader.GetString(9),
                    CultureInfo.InvariantCulture),
                reader.GetString(10)));
        }

        return examples;
    }

    /// <summary>
    /// Returns only verified, teaching observations for one field, with the field name matched
    /// without regard to case. With a verified type, rows are also limited to documents whose
    /// trimmed type matches without regard to case.
    /// </summary>
    public IReadOnlyList<FieldValueExample> GetFieldValueExamples(
        string jobId,
        string fieldName,
        int limit,
        string? verifiedType = null)
    {
        using var guard = Enter(nameof(GetFieldValueExamples));
        using var command = _connection.CreateCommand();
        // Verified type is document type metadata, never part of the
        // per-document name, date, or identifier value being learned.
        command.CommandText = verifiedType is null
            ? $"""
                SELECT batch_id, document_id, field_name, predicted_value, predicted_confidence,
                       verified_value, canonical_value, validation_status, verification_source, verified_at, features_json
                FROM field_value_observations
                WHERE job_id = $jobId AND field_name = $fieldName COLLATE NOCASE
                      AND verified_value IS NOT NULL AND {TeachesField("field_value_observations", "$jobId")}
                ORDER BY verified_at DESC, batch_id DESC, document_id
                LIMIT $limit;
                """
            : $"""
                SELECT f.batch_id, f.document_id, f.field_name, f.predicted_value, f.predicted_confidence,
                       f.verified_value, f.canonical_value, f.validation_status, f.verification_source, f.verified_at, f.features_json
                FROM field_value_observations f
                JOIN document_type_observations d
                  ON d.job_id = f.job_id AND d.batch_id = f.batch_id AND d.document_id = f.document_id
                WHERE f.job_id = $jobId AND f.field_name = $fieldName COLLATE NOCASE
                      AND f.verified_value IS NOT NULL AND {TeachesField("f", "$jobId")}
                      AND TRIM(d.verified_type) = $verifiedType COLLATE NOCASE
                ORDER BY f.verified_at DESC, f.batch_id DESC, f.document_id
                LIMIT $limit;
                """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$fieldName", fieldName);
        // The parameter is bound only when the joined query that refers to it is in use, and it is
        // trimmed to match the TRIM in SQL.
        if (verifiedType is not null)
            command.Parameters.AddWithValue("$verifiedType", verifiedType.Trim());
        // The upper bound here is 5000, the same as in the overload above.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));

        using var reader = command.ExecuteReader();
        var examples = new List<FieldValueExample>();
        while (reader.Read())
        {
            examples.Add(new FieldValueExample(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetDouble(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : DateTimeOffset.Parse(
                    reader.GetString(9),
                    CultureInfo.InvariantCulture),
                reader.GetString(10)));
        }

        return examples;
    }

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, DocumentResult>>
        IndexMinedDocuments(IReadOnlyDictionary<string, ProcessResult> batches)
    {
        // Rows are mined from one evidence-complete process result per batch;
        // this transient index keeps feature extraction linear for large jobs.
        var byBatch = new Dictionary<string, IReadOnlyDictionary<string, DocumentResult>>(StringComparer.Ordinal);
        // Batches with a null result get no entry. Batch keys compare ordinally, while document
        // ids compare without regard to case.
        foreach (var (batchId, result) in batches)
        {
            if (result is null) continue;
            var byDocument = new Dictionary<string, DocumentResult>(StringComparer.OrdinalIgnoreCase);
            // TryAdd keeps the first document when two ids differ only in case or repeat.
            foreach (var document in result.Documents) byDocument.TryAdd(document.Id, document);
            byBatch[batchId] = byDocument;
        }
        return byBatch;
    }

    /// <summary>
    /// Returns null when either the batch or the document id is missing from the index built by
    /// IndexMinedDocuments.
    /// </summary>
    private static DocumentResult? FindMinedDocument(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, DocumentResult>> documentsByBatch,
        string batchId,
        string documentId) =>
        documentsByBatch.TryGetValue(batchId, out var byDocument)
        && byDocument.TryGetValue(documentId, out var document)
            ? document
            : null;
}
