/*
 * Reads stored documents and learned-suggestion records from SQLite, and turns suggestion payloads
 * into the rows a user sees when deciding on them. Static helpers build field definitions from a
 * new-type proposal and carry route details across a re-read. The two StillSupported checks run
 * inside the caller's transaction and re-test a proposal against verified observations, stopping
 * at the first disagreement. DescribeSuggestionDecision and BoundaryEvidenceDocumentIds parse
 * payload and evidence through TryReadSuggestionDetailJson, so blank or malformed JSON gives null
 * instead of an exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns the page lists of up to take readable documents among the given ids in this job,
    /// newest completed batch first, read through one ReadSnapshot call.
    /// </summary>
    internal IReadOnlyList<IReadOnlyList<PageResult>> MemberDocumentPages(
        string jobId, IReadOnlyList<string> documentIds, int take)
    {
        // Blank ids are dropped and duplicates removed with ordinal comparison, so ["a", "", "a",
        // "b"] becomes ["a", "b"].
        var wanted = documentIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
        // With no usable id or a non-positive take, returns an empty list without opening a
        // snapshot.
        if (wanted.Count == 0 || take <= 0) return [];
        return ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The ids go in as one JSON array expanded by json_each, so any number of ids binds as
            // a single parameter. A document with any page whose notReadReason is non-blank after
            // trimming is excluded.
            command.CommandText = """
SELECT d.document_json
FROM batch_documents d JOIN batches b ON b.batch_id = d.batch_id
WHERE d.job_id = $jobId AND d.workflow_state IN ('active', 'exported', 'deleted', 'training') AND d.page_count > 0
  AND d.document_id IN (SELECT value FROM json_each($ids))
  AND NOT EXISTS (SELECT 1 FROM json_each(d.document_json, '$.pages') AS page
                  WHERE TRIM(COALESCE(json_extract(page.value, '$.notReadReason'), '')) <> '')
ORDER BY b.completed_at DESC
LIMIT $take;
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            // Serialized as a JSON array of strings, which is the shape json_each expects for
            // $ids.
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(wanted));
            command.Parameters.AddWithValue("$take", take);
            using var reader = command.ExecuteReader();
            var pages = new List<IReadOnlyList<PageResult>>();
            while (reader.Read())
            {
                var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
                // The not-read test is repeated on the deserialized pages with a whitespace check,
                // and null or page-less documents are skipped, so the result can hold fewer than
                // take lists.
                if (document?.Pages is { Count: > 0 } && document.Pages.All(page => string.IsNullOrWhiteSpace(page.NotReadReason)))
                    pages.Add(document.Pages);
            }
            return pages;
        })!;
    }

    /// <summary>Fields kept from the new-type drawer's proposal, one per distinct name, carrying the
    /// suggester's description.</summary>
    internal static IReadOnlyList<JobFieldDefinition> KeptSuggestedTypeFields(
        IReadOnlyList<SuggestedTypeField> proposed, IReadOnlyCollection<string> keptNames)
    {
        // A null or empty proposal list or kept-name set yields an empty list.
        if (proposed is not { Count: > 0 } || keptNames is not { Count: > 0 }) return [];
        // Kept names are trimmed and compared case-insensitively, so " Total " keeps a proposed
        // field named "total".
        var kept = keptNames.Select(name => name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var created = new List<JobFieldDefinition>();
        // DistinctBy keeps the first proposal for each trimmed name, and position counts only kept
        // fields in proposal order, not keptNames order. Each call makes a fresh Guid id. A kind
        // outside SetupDesignQuestions.Kinds becomes "text", and a blank description becomes null.
        created.AddRange(proposed.Where(field => kept.Contains(field.Name.Trim()))
            .DistinctBy(field => field.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select((field, position) => new JobFieldDefinition(
                Guid.NewGuid().ToString("N"),
                field.Name.Trim(),
                null,
                SetupDesignQuestions.Kinds.Contains(field.Kind) ? field.Kind : "text",
                false, true, false,
                string.IsNullOrWhiteSpace(field.Description) ? null : field.Description.Trim(),
                false,
                position)));
        return created;
    }

    /// <summary>Holds a document of a newly opted-in type for another reading, with a reason shown in
    /// review and a cause that marks the hold.</summary>
    internal static DocumentResult HoldForNewTypeFields(DocumentResult document, string typeName)
        => document with
        {
            NotReadReason = $"Reading the fields of \"{typeName}\". {EngineText.ProductName} reads it again automatically.",
            NotReadCause = NewTypeFieldsCause
        };

    /// <summary>True while a document of a new type still awaits its fields read: either held with the
    /// new-type cause, or typed by a suggestion, not verified and not read.</summary>
    internal static bool AwaitsNewTypeFieldsRead(DocumentResult document)
        => string.Equals(document.NotReadCause, NewTypeFieldsCause, StringComparison.Ordinal)
        || string.Equals(document.DocumentTypeSource, TypeSuggestionSource, StringComparison.Ordinal)
        && !document.DocumentTypeVerified && !string.IsNullOrWhiteSpace(document.NotReadReason);

    /// <summary>
    /// Keeps the original route's type source on a re-read that could not be read; a type confirmed with
    /// examples also keeps its trust, example support and matching cues.
    /// </summary>
    internal static DocumentResult KeepRereadRoute(DocumentResult original, DocumentResult reread)
    {
        // A re-read that still could not be read takes only the original type source; trust,
        // support and cues stay as the re-read set them.
        if (!string.IsNullOrWhiteSpace(reread.NotReadReason)) return reread with
        {
            DocumentTypeSource = original.DocumentTypeSource
        };
        // A readable re-read of a document typed from confirmed examples keeps four type
        // properties from the original.
        if (string.Equals(original.DocumentTypeSource, "confirmed-examples", StringComparison.Ordinal))
            return reread with
            {
                DocumentTypeSource = original.DocumentTypeSource,
                DocumentTypeTrust = original.DocumentTypeTrust,
                DocumentTypeExampleSupport = original.DocumentTypeExampleSupport,
                DocumentTypeMatchingCues = original.DocumentTypeMatchingCues
            };
        // Any other readable re-read is returned unchanged.
        return reread;
    }

    /// <summary>True when every verified boundary observation agrees with the proposed barcode prefix and
    /// at least four verified starts carry it.</summary>
    private bool BoundaryBarcodeStillSupported(SqliteTransaction transaction, string jobId, string payloadJson)
    {
        // A payload that deserializes to null is treated as unsupported.
        var proposal = JsonSerializer.Deserialize<BoundaryBarcodeSuggestionPayload>(payloadJson, _json);
        if (proposal is null) return false;
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Reads every observation with a verified start flag, further narrowed by the
        // TeachesBoundary condition.
        command.CommandText = "SELECT verified_start, features_json FROM boundary_observations WHERE job_id=$jobId AND verified_start IS NOT NULL AND "
            + TeachesBoundary("boundary_observations", "$jobId") + ";";
        command.Parameters.AddWithValue("$jobId", jobId);
        var starts = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Any non-zero stored value counts as a verified start.
            var verifiedStart = reader.GetInt32(0) != 0;
            // A page matches when any right-page barcode begins with the proposed prefix, compared
            // case-insensitively.
            var matches = ReadRightPageBarcodes(reader.GetString(1))
                .Any(barcode => barcode.Value.StartsWith(proposal.ValuePrefix, StringComparison.OrdinalIgnoreCase));
            // One disagreement rejects the proposal: a verified start without the barcode, or the
            // barcode on a page verified not to start a document.
            if (verifiedStart != matches) return false;
            if (verifiedStart) starts++;
        }
        // Four agreeing starts plus any number of agreeing non-starts gives true; three starts
        // gives false even with no disagreement.
        return starts >= 4;
    }

    /// <summary>True when every confirmed value of the field matches the proposed format, across at least
    /// five documents and three distinct values.</summary>
    private bool FieldFormatStillSupported(SqliteTransaction transaction, JobDefinition? job, string payloadJson, bool allowAutomaticReplacement = false)
    {
        // Without a job there is no field to check.
        if (job is null) return false;
        var proposal = JsonSerializer.Deserialize<FieldFormatSuggestionPayload>(payloadJson, _json);
        // Type and field are found by the ids in the proposal. A null proposal or a missing field
        // returns false on the next line.
        var type = job.DocumentTypes.FirstOrDefault(item => item.Id == proposal?.TypeId);
        var field = type?.Fields.FirstOrDefault(item => item.Id == proposal?.FieldId);
        if (proposal is null || field is null) return false;
        // A field that already has a different pattern blocks the proposal, unless replacement is
        // allowed and IsAutomaticallyOwnedFormat accepts it. A field with no pattern or the same
        // pattern goes on.
        if (!string.IsNullOrWhiteSpace(field.ValuePattern) && field.ValuePattern != proposal.ValuePattern
            && (!allowAutomaticReplacement || !IsAutomaticallyOwnedFormat(transaction, job.Id, type!.Id, field)))
            return false;
        // The 100 ms timeout bounds each match; a slower match throws RegexMatchTimeoutException,
        // and an invalid pattern throws from this constructor.
        var pattern = new Regex(proposal.ValuePattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Selects non-blank verified values of this field on documents of this type. The field
        // name matches case-insensitively, and TeachesField narrows the observations.
        command.CommandText = $"""
SELECT observation.batch_id, observation.document_id, observation.verified_value
FROM field_value_observations AS observation
JOIN batch_documents AS document
  ON document.job_id = observation.job_id
  AND document.batch_id = observation.batch_id
  AND document.document_id = observation.document_id
WHERE observation.job_id = $jobId AND document.document_type_id = $typeId
  AND observation.field_name = $fieldName COLLATE NOCASE
  AND observation.verified_value IS NOT NULL
  AND trim(observation.verified_value) <> '' AND {TeachesField("observation", "$jobId")};
""";
        command.Parameters.AddWithValue("$jobId", job.Id);
        command.Parameters.AddWithValue("$typeId", type!.Id);
        command.Parameters.AddWithValue("$fieldName", field.Name);
        // Documents are counted by batch and document id together.
        var documents = new HashSet<(string Batch, string Document)>();
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var value = reader.GetString(2).Trim();
            // Values are trimmed before matching, and one non-matching value fails the whole
            // proposal.
            if (!pattern.IsMatch(value)) return false;
            documents.Add((reader.GetString(0), reader.GetString(1)));
            values.Add(value);
        }
        // For example, five documents whose values are "A1", "a1" and "A2" hold only two distinct
        // values because the set ignores case, so the result is false.
        return documents.Count >= 5 && values.Count >= 3;
    }

    /// <summary>The documents whose right pages the boundary evidence names, or null when it names none.</summary>
    private IReadOnlyList<string>? BoundaryEvidenceDocumentIds(string jobId, string? evidenceJson)
    {
        // Blank evidence, unparseable JSON or a non-array root all give null.
        if (string.IsNullOrWhiteSpace(evidenceJson)) return null;
        using var evidence = TryReadSuggestionDetailJson(evidenceJson);
        if (evidence?.RootElement.ValueKind != JsonValueKind.Array) return null;
        var documentIds = new HashSet<string>(StringComparer.Ordinal);
        // Only the first 12 evidence items are looked up. Items without a string
        // batchId or an Int32 rightPageNumber are skipped rather than failing the whole list.
        foreach (var item in evidence.RootElement.EnumerateArray().Take(12))
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("batchId", out var batch) || batch.ValueKind != JsonValueKind.String
                || !item.TryGetProperty("rightPageNumber", out var page) || page.ValueKind != JsonValueKind.Number
                || !page.TryGetInt32(out var pageNumber))
                continue;
            // One lookup per usable item; LIMIT 1 takes a single document for that batch page
            // within the job.
            using var command = _connection.CreateCommand();
            command.CommandText = """
SELECT p.document_id FROM batch_pages p
JOIN batch_documents d ON d.batch_id=p.batch_id AND d.document_id=p.document_id
WHERE p.batch_id=$batch AND p.page_number=$page AND d.job_id=$job
LIMIT 1
""";
            command.Parameters.AddWithValue("$batch", batch.GetString());
            command.Parameters.AddWithValue("$page", pageNumber);
            command.Parameters.AddWithValue("$job", jobId);
            // Pages with no document in this job are skipped.
            if (command.ExecuteScalar() is string documentId)
                documentIds.Add(documentId);
        }
        // Returns null rather than an empty list when no document was found; the set collapses
        // repeated documents.
        return documentIds.Count > 0 ? documentIds.ToArray() : null;
    }

    /// <summary>The rows shown to the user when deciding on a learned suggestion, or null when the
    /// suggestion cannot be described.</summary>
    private IReadOnlyList<SuggestionDecisionDetail>? DescribeSuggestionDecision(JobDefinition? job, string kind, string? payloadJson, string? evidenceJson)
    {
        // A missing job, blank payload, unparseable JSON or non-object root makes the suggestion
        // undescribable.
        if (job is null || string.IsNullOrWhiteSpace(payloadJson)) return null;
        using var payload = TryReadSuggestionDetailJson(payloadJson);
        if (payload?.RootElement.ValueKind != JsonValueKind.Object) return null;
        var root = payload.RootElement;
        // Text reads only string properties, so a non-string typeId leaves type and field null.
        // Kinds that need them then add no rows, and the method returns null.
        var type = job.DocumentTypes.FirstOrDefault(item => item.Id == Text("typeId"));
        var field = type?.Fields.FirstOrDefault(item => item.Id == Text("fieldId"));
        var details = new List<SuggestionDecisionDetail>();
        if (kind == "field-format" && field is not null)
        {
            // The field-format payload is deserialized separately to reach its typed pattern and
            // example.
            var proposal = JsonSerializer.Deserialize<FieldFormatSuggestionPayload>(payloadJson, _json)!;
            details.Add(new SuggestionDecisionDetail("Applies to", type!.Name + " → " + field.Name));
            details.Add(new SuggestionDecisionDetail("Current format",
                !string.IsNullOrWhiteSpace(field.ValuePattern) ? field.FormatExample ?? field.ValuePattern : "No format check"));
            details.Add(new SuggestionDecisionDetail("Proposed format example", proposal.FormatExample));
            details.Add(new SuggestionDecisionDetail("Pattern", DescribeFormatPattern(proposal.ValuePattern, proposal.FormatExample)));
            if (!string.IsNullOrWhiteSpace(evidenceJson))
            {
                using var evidence = TryReadSuggestionDetailJson(evidenceJson);
                if (evidence?.RootElement.ValueKind == JsonValueKind.Array)
                {
                    // Up to four distinct string values are taken from evidence objects in
                    // evidence order; Distinct here is case-sensitive.
                    var examples = evidence.RootElement.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetProperty("value").GetString())
                        .Distinct()
                        .Take(4)
                        .ToArray();
                    if (examples.Length != 0)
                        details.Add(new SuggestionDecisionDetail("Confirmed examples", string.Join(" · ", examples)));
                }
            }
            details.Add(new SuggestionDecisionDetail("When applied", "Check this field against the proposed format. Values outside it may need review; this does not replace them with the example."));
        }
        else if (kind is "boundary-opening" or "boundary-continuation")
        {
            var opening = kind == "boundary-opening";
            // The shared-identifier condition applies only to continuations whose sharedIdentifier
            // is an object.
            var sharedIdentifier = !opening && root.TryGetProperty("sharedIdentifier", out var shared) && shared.ValueKind == JsonValueKind.Object;
            // Opening suggestions never have a pair. A continuation uses its "pair" property, or
            // "sharedIdentifier" when "pair" is absent, and only if the value found is an object.
            // For {"sharedIdentifier": {…}} the pair is that object; for {"pair": 5} it is null.
            JsonElement? pair = opening
                || (!root.TryGetProperty("pair", out var found) && !root.TryGetProperty("sharedIdentifier", out found) || found.ValueKind != JsonValueKind.Object)
                ? null
                : found;
            // Terms come from the pair's pageTerms, otherwise from openingTerms or
            // continuationTerms at the root.
            var terms = pair is { } pairElement
                ? OptionalStrings(pairElement, "pageTerms")
                : OptionalStrings(root, opening ? "openingTerms" : "continuationTerms");
            // Without terms the whole description is dropped, even though earlier checks passed.
            if (terms is null) return null;
            details.Add(new SuggestionDecisionDetail("Applies to", "Document grouping across this job; not restricted to a document type"));
            details.Add(new SuggestionDecisionDetail("Words in the learned pattern", string.Join(" · ", terms)));
            if (pair is { } precededPair && OptionalStrings(precededPair, "precededByTerms") is { } precededBy)
                details.Add(new SuggestionDecisionDetail("Only after a page with", string.Join(" · ", precededBy)));
            if (sharedIdentifier)
                details.Add(new SuggestionDecisionDetail("Only when", "The page prints a number the page before it prints, such as the same PO number"));
            // The support row appears only for continuations when the cascade is on and fewer than
            // 3 supporting pages exist; supportCount 1 reads "1 so far".
            if (!opening && DocumentPipeline.UseBoundaryCascade && root.TryGetProperty("supportCount", out var support)
                && support.TryGetInt32(out var supportCount) && supportCount < 3)
                details.Add(new SuggestionDecisionDetail("Changes grouping", $"Once 3 pages like this are kept with the page before them; {supportCount} so far"));
            // The closing text depends on three facts: opening or continuation, whether a pair
            // exists, and whether a shared number is required.
            details.Add(new SuggestionDecisionDetail("When applied", opening
                ? "Use this pattern as a signal that a page starts a new document. It does not assign a document type."
                : pair is null
                    ? "Use this pattern as a signal that a page continues the preceding document. It does not assign a document type."
                    : sharedIdentifier
                        ? "Use this pattern as a signal that a page continues the preceding document when the page before it matches and prints the same number. It does not assign a document type."
                        : "Use this pattern as a signal that a page continues the preceding document when the page before it matches too. It does not assign a document type."));
        }
        else if (kind == "field-instruction")
        {
            // A missing typeName shows the fallback wording; a missing fieldName leaves the row
            // ending in " → ".
            details.Add(new SuggestionDecisionDetail("Applies to", (Text("typeName") ?? "Types without their own field guidance") + " → " + Text("fieldName")));
            details.Add(new SuggestionDecisionDetail("Proposed reading instruction", Text("instruction") ?? ""));
            details.Add(new SuggestionDecisionDetail("When applied", "Use this instruction when reading the affected field."));
        }
        else if (kind == "barcode-field" && field is not null)
        {
            details.Add(new SuggestionDecisionDetail("Applies to", type!.Name + " → " + field.Name));
            details.Add(new SuggestionDecisionDetail("Barcode type", Text("symbology") ?? ""));
            // A missing or empty prefix is shown as "Any value".
            details.Add(new SuggestionDecisionDetail("Barcode starts with", string.IsNullOrEmpty(Text("valuePrefix")) ? "Any value" : Text("valuePrefix")));
            details.Add(new SuggestionDecisionDetail("When applied", "Allow this field to be filled from a matching barcode. Existing text reading stays enabled if already configured."));
        }
        else if (kind == "boundary-barcode")
        {
            details.Add(new SuggestionDecisionDetail("Applies to", "Document separation across this job"));
            details.Add(new SuggestionDecisionDetail("Barcode type seen in examples", Text("symbology") ?? ""));
            details.Add(new SuggestionDecisionDetail("Barcode starts with", Text("valuePrefix") ?? ""));
            details.Add(new SuggestionDecisionDetail("When applied", "Switch this job to barcode separation using this barcode prefix."));
        }
        else if (kind == "separator-sheet")
        {
            details.Add(new SuggestionDecisionDetail("Applies to", "Document separation across this job"));
            details.Add(new SuggestionDecisionDetail("When applied", "Switch this job to separator-sheet separation."));
        }
        else if (kind == "new-field" && type is not null)
        {
            // The new-field payload is deserialized to reach its name, kind, anchor and sample
            // values.
            var proposal = JsonSerializer.Deserialize<NewFieldSuggestionPayload>(payloadJson, _json)!;
            details.Add(new SuggestionDecisionDetail("Applies to", type.Name));
            details.Add(new SuggestionDecisionDetail("New field", proposal.ProposedName));
            details.Add(new SuggestionDecisionDetail("Value type", proposal.ValueKind));
            details.Add(new SuggestionDecisionDetail("Printed near", proposal.MapAnchor));
            details.Add(new SuggestionDecisionDetail("Examples", string.Join(" · ", proposal.SampleValues.Take(4))));
            details.Add(new SuggestionDecisionDetail("When applied", "Add this optional field. It is not required on every document."));
        }
        else if (kind == "table-reading" && field is not null)
        {
            details.Add(new SuggestionDecisionDetail("Applies to", type!.Name + " → " + field.Name));
            details.Add(new SuggestionDecisionDetail("What changed", "Table reading improved after testing against independent confirmed documents."));
        }
        else if (kind is "line-item-shift" or "line-item-quantity-balance" && field is not null)
        {
            details.Add(new SuggestionDecisionDetail("Applies to", type!.Name + " → " + field.Name));
            details.Add(new SuggestionDecisionDetail("When applied", kind == "line-item-shift"
                ? "Enable the learned correction for shifted quantity, unit price and amount columns in this table."
                : "Enable quantity repair when quantity × unit price does not match the amount in this table."));
            // Null or invalid evidence gives null here, and the example rows are then skipped.
            using var evidence = TryReadSuggestionDetailJson(evidenceJson);
            if (evidence?.RootElement.ValueKind == JsonValueKind.Array)
            {
                // The first evidence object that holds both a read row and a corrected row is
                // used.
                var example = evidence.RootElement.EnumerateArray().FirstOrDefault(item =>
                    item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("read", out var read) && read.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("corrected", out var corrected) && corrected.ValueKind == JsonValueKind.Object);
                if (example.ValueKind == JsonValueKind.Object)
                {
                    details.Add(new SuggestionDecisionDetail("Example before your correction", Row(example.GetProperty("read"), "read")));
                    details.Add(new SuggestionDecisionDetail("Example you confirmed", Row(example.GetProperty("corrected"), "fixed")));
                }
            }
        }
        // Null means nothing could be shown, such as an unknown kind or a kind whose field was not
        // found.
        return details.Count == 0 ? null : details;

        // Reads a string property of the payload root; any other value kind gives null. It is only
        // called while the payload document is still open.
        string? Text(string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        // Builds one line from prefixed properties; prefix "read" looks up readQuantity,
        // readUnitPrice and readAmount. {"readQuantity":2,"readAmount":10} gives "Quantity: 2 ·
        // Unit price: - · Amount: 10".
        static string Row(JsonElement row, string prefix)
            => string.Join(" · ", new[] { "Quantity", "UnitPrice", "Amount" }.Select(name =>
                (name == "UnitPrice" ? "Unit price" : name) + ": " + (row.TryGetProperty(prefix + name, out var value) ? value.ToString() : "-")));
    }

    /// <summary>
    /// Parses JSON for the describing methods; only JsonException is caught, and callers dispose
    /// the returned document.
    /// </summary>
    private static JsonDocument? TryReadSuggestionDetailJson(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            return JsonDocument.Parse(value);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Spells out a format pattern built from its example as runs of letters, digits, spaces and
    /// literal characters; any other pattern is shown as written.</summary>
    private static string DescribeFormatPattern(string pattern, string example)
    {
        // The spelled-out form is used only when rebuilding a shape from the example gives exactly
        // this pattern; otherwise the pattern is shown as written.
        if (TryBuildValueShape(example)?.Pattern != pattern) return pattern;
        var parts = new List<string>();
        var index = 0;
        while (index < example.Length)
        {
            var start = index;
            var character = example[index++];
            // Each character that is not a letter, digit or whitespace becomes its own quoted
            // part.
            if (!char.IsLetter(character) && !char.IsDigit(character) && !char.IsWhiteSpace(character))
            {
                parts.Add($"“{character}”");
                continue;
            }
            // Extends the run while the next character is in the same class as the run's first
            // character.
            while (index < example.Length && (char.IsLetter(character) ? char.IsLetter(example[index])
                : char.IsDigit(character) ? char.IsDigit(example[index])
                : char.IsWhiteSpace(example[index])))
                index++;
            var length = index - start;
            // A whitespace run of any length is "space"; other runs give a count, so "AB-123"
            // becomes "2 letters → “-” → 3 digits".
            parts.Add(char.IsWhiteSpace(character)
                ? "space"
                : $"{length} {(char.IsLetter(character) ? "letter" : "digit")}{(length == 1 ? "" : "s")}");
        }
        return string.Join(" → ", parts);
    }
}
