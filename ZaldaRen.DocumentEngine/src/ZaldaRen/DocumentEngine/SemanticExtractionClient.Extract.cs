/*
 * Reads one document through the model reader in two stages: a scalar ask run concurrently over
 * each OCR region, then a separate table ask for the selected type's single line-items field. The
 * merged scalar answer's type name is matched case-insensitively against the candidates. Only
 * fields named in that type's schema, other than line-items fields, survive, each passed through
 * RecoverField with the full OCR text and given a fixed confidence of 0.5. An unreachable reader
 * at either stage returns early through the local Unread helper, while an unusable answer becomes
 * a warning and the read goes on with what it has.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

// A configured document read whole: its type and scalar fields in one ask per OCR region, its
// table on its own, and what could not be read said in the result rather than guessed.
internal sealed partial class SemanticExtractionClient : IDisposable
{
    /// <summary>
    /// Reads one document against its candidate types. The scalar ask runs once per OCR region
    /// (merged by <see cref="MergeRegionFields"/>); an unusable answer keeps the settled type only,
    /// marks the fields unread and lets the other readers answer them. The table is read after the
    /// type is known, unless the pipeline already holds its rows; an unreachable reader ends the
    /// read as unreachable. <paramref name="layoutTypeKnown"/> says a recognised layout named the
    /// single type; the reading itself is the same.
    /// </summary>
    internal async Task<SemanticExtractionResult> ExtractCoreAsync(
        IReadOnlyList<string> imagePaths,
        IReadOnlyList<DocumentTypeSchema> documentTypes,
        string? ocrText,
        CancellationToken cancellationToken,
        bool evidenceIsComplete,
        bool documentTypeIsKnown,
        bool forceConfiguredDocumentType,
        string? lineItemText,
        bool scalarsFullyMapped,
        IReadOnlyList<SemanticLineItem>? presetLineItems,
        IReadOnlyList<string>? ocrTextRegions,
        IReadOnlyList<string>? lineItemTextRegions,
        bool? lineItemEvidenceIsComplete,
        SemanticWorkContext? workContext,
        IReadOnlyList<string>? pageOcrTexts,
        bool layoutTypeKnown)
    {
        var started = Stopwatch.GetTimestamp();
        var text = ocrText ?? string.Empty;
        var warnings = new List<string>();
        // With zero or one region, the whole OCR text (empty when null) is the only region, so
        // exactly one scalar ask runs; two or more regions give one ask each.
        IReadOnlyList<string> regions = ocrTextRegions is { Count: > 1 } ? ocrTextRegions : [text];
        var schemaJson = JsonSerializer.Serialize(documentTypes, _json);
        // The model may answer an unknown type only when the caller neither knows the type nor
        // forces the configured one.
        var allowUnknown = !documentTypeIsKnown && !forceConfiguredDocumentType;
        RawExtraction raw;
        var fieldsUnread = false;
        try
        {
            // All region asks start together; awaiting WhenAll throws if any one fails, so a
            // single failing region sends the whole scalar read into the catch blocks below.
            var answers = await Task.WhenAll(regions.Select(region => CompleteExtractionAsync(
                imagePaths,
                BuildPrompt(schemaJson, region, VisionExtraction, evidenceIsComplete, documentTypeIsKnown, forceConfiguredDocumentType),
                ExtractionResponseFormat(documentTypes, allowUnknown, scalarsFullyMapped, suppressLineItems: true),
                cancellationToken,
                workContext: workContext,
                sharedInput: SharedSemanticReader.Configured(region, documentTypes, evidenceIsComplete, documentTypeIsKnown,
                    forceConfiguredDocumentType, scalarsFullyMapped, true, workContext?.PageCount ?? 1))));
            // The first region's answer supplies the document type and every other property; only
            // Fields is replaced, by the merge of all regions' fields.
            raw = answers[0] with { Fields = MergeRegionFields(answers.Select(answer => answer.Fields ?? []), documentTypes, regions) };
        }
        catch (Exception error) when (ModelReachability.WhyUnreachable(error) is { } unreachable && !cancellationToken.IsCancellationRequested)
        {
            // Reached only while the token is not cancelled, so a cancelled read is never reported
            // as unreachable.
            return Unread(unreachable);
        }
        catch (Exception error) when (UnusableAnswer(error, cancellationToken))
        {
            TakeUnusableAnswerRow(error, warnings);
            // The model's answer is lost, so this one is built from the candidate types and the
            // two type flags alone.
            raw = ReaderFieldsUnreadAnswer(documentTypes, documentTypeIsKnown, forceConfiguredDocumentType);
            fieldsUnread = true;
        }

        var typeName = raw.DocumentType?.Value?.Trim();
        // A missing, blank or unmatched type name leaves selected null, which empties the fields,
        // skips the table ask and reports "Unknown".
        var selected = documentTypes.FirstOrDefault(type => string.Equals(type.Name, typeName, StringComparison.OrdinalIgnoreCase));
        // A field matching no schema field, or matching a line-items field, is dropped; a match
        // takes the schema's spelling, so "total" becomes "Total" when the schema says so.
        var fields = selected is null ? [] : (raw.Fields ?? [])
            .Select(field => (Field: field, Schema: selected.Fields.FirstOrDefault(schema =>
                string.Equals(schema.Name, field.Name, StringComparison.OrdinalIgnoreCase))))
            .Where(pair => pair.Schema is not null && !pair.Schema.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            .Select(pair => RecoverField(pair.Field with { Name = pair.Schema!.Name }, pair.Schema, text))
            .Select(field => new SemanticField(field.Name, field.Value ?? string.Empty, 0.5, field.EvidenceText))
            .ToList();

        // Preset rows are returned as given, and no table ask is made.
        IReadOnlyList<SemanticLineItem> lineItems = presetLineItems ?? [];
        string? lineItemReadIssue = null;
        // The table is read only when the selected type has exactly one field of kind
        // "line-items"; zero or several leave the rows empty.
        if (presetLineItems is null && selected?.Fields.Count(field => field.Kind == "line-items") == 1)
        {
            try
            {
                // Line-item regions come first; failing those, the line-item text or else the
                // whole OCR text is read as one region, and table completeness falls back to the
                // scalar flag.
                var answer = await ExtractAllLineItemsAsync(imagePaths, selected,
                    lineItemTextRegions is { Count: > 0 } ? lineItemTextRegions : [lineItemText ?? text],
                    pageOcrTexts, lineItemEvidenceIsComplete ?? evidenceIsComplete, cancellationToken, workContext);
                lineItemReadIssue = TableReadIssue(answer);
                lineItems = ToDiscoveredLineItems(answer);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested && error is not OutOfMemoryException)
            {
                // An unreachable reader here discards the scalar fields already read, since Unread
                // returns none.
                if (ModelReachability.WhyUnreachable(error) is { } unreachable) return Unread(unreachable);
                EngineLog.Write($"The document reader's table answer could not be used ({EngineLogTerm.Kind(error)}); the document keeps no rows from it.");
                // Any other failure keeps the scalar fields and only adds this warning.
                warnings.Add(LineItemsUnavailable);
            }
        }

        return new SemanticExtractionResult(
            LocalEngineInfo,
            new SemanticExtraction(ToValue(selected is null ? new RawValue("Unknown", null) : raw.DocumentType! with { Value = selected.Name }),
                fields, lineItems),
            Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            warnings.Count == 0 ? null : warnings,
            LineItemReadIssue: lineItemReadIssue)
        {
            CompletedReaderIdentity = ReaderIdentity,
            ReaderFieldsUnread = fieldsUnread,
        };

        // Timing and warnings are taken at the moment of return, so any warnings gathered so far
        // go along; preset rows are kept even though the type is reported as unknown.
        SemanticExtractionResult Unread(string unreachable) => new(
            LocalEngineInfo,
            new SemanticExtraction(ToValue(new RawValue("Unknown", null)), [], presetLineItems ?? []),
            Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            warnings.Count == 0 ? null : warnings,
            unreachable)
        {
            ReaderFieldsUnread = true,
        };
    }
}
