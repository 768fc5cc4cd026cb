/*
 * Two steps that run after a closer, region-limited OCR reading. The first awaits enhanced
 * evidence for one region, records any failure and ends the owner's finite OCR phase however the
 * read finishes. The second reapplies the lookup plan to the fields, leaving verified fields
 * untouched. It then warns on unverified lookup-derived fields whose source now reads a value that
 * matches nothing, and finally fills default values.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SkiaSharp;
using ZaldaRen.SemanticReader;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    /// <summary>
    /// The call is awaited inside the try, so the finally block runs only after recognition has
    /// completed or failed.
    /// </summary>
    internal async Task<EnhancedOcrEvidence> ReadEnhancedEvidenceUnderBorrowAsync(
        string owner,
        string imagePath,
        OcrBox region,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _ocr.RecognizeEnhancedEvidenceAsync(imagePath, cancellationToken, region);
        }
        catch (Exception exception)
        {
            // The failure is noted, and then `throw;` rethrows the same exception to the caller.
            NoteEnhancedOcrFailure(exception);
            throw;
        }
        finally
        {
            // CancellationToken.None lets the phase end even when the caller's token is already
            // cancelled.
            await EndFiniteOcrPhaseAsync(owner, CancellationToken.None);
        }
    }

    internal static FieldResult[] ReapplyLookupsAfterCloserReading(
        LookupPlan lookups,
        DocumentTypeSchema schema,
        IReadOnlyList<FieldSchema> defaultFields,
        IReadOnlyList<FieldResult> firstReading,
        FieldResult[] fields)
    {
        // This snapshot of the pre-reapply array lets later passes tell which evidence and values
        // the reapplication replaced.
        var initial = fields.ToArray();
        var reappliedFields = LookupApplication.Apply(lookups, schema.Id, schema.Name, fields);
        // Only unverified entries take the reapplied result, and the caller's array is modified in
        // place.
        for (var index = 0; index < fields.Length; index++)
        {
            if (!fields[index].Verified)
            {
                fields[index] = reappliedFields[index];
            }
        }
        var invalidated = new HashSet<int>();
        for (var index = 0; index < fields.Length; index++)
        {
            // Only unverified fields whose evidence object survived reapplication unchanged, and
            // whose rule still exists, are checked.
            if (fields[index] is not { Verified: false } @base
                || @base.LookupEvidence is not { } cited
                || !ReferenceEquals(cited, initial[index].LookupEvidence)
                || lookups.Rule(cited.RuleId) is null)
            {
                continue;
            }
            // The source field is matched by id first, then by its name from the plan, ignoring
            // case.
            var source = Array.FindIndex(fields, candidate => string.Equals(candidate.FieldId, cited.SourceFieldId, StringComparison.Ordinal));
            if (source < 0)
            {
                var sourceName = lookups.FieldName(cited.SourceFieldId);
                if (sourceName is not null)
                    source = Array.FindIndex(fields, candidate => candidate.Name.Equals(sourceName, StringComparison.OrdinalIgnoreCase));
            }
            // Self-references and sources with no matching first-reading entry are skipped.
            if (source == index || source < 0 || source >= firstReading.Count) continue;
            // A warning needs the source to differ from both the cited value and the first
            // reading. For example, cited "A12", first reading "A12" and closer reading "A17"
            // gives a warning.
            if (!string.Equals(
                    fields[source].Value, cited.SourceValue, StringComparison.Ordinal)
                && !string.Equals(
                    fields[source].Value, firstReading[source].Value, StringComparison.Ordinal))
            {
                fields[index] = @base with
                {
                    NeedsReview = true,
                    ValidationStatus = "warning",
                    ValidationMessage = $"Looked up from \"{cited.SourceValue}\"; the closer reading reads \"{fields[source].Value}\", which matched nothing in {cited.RuleName}."
                };
                invalidated.Add(index);
            }
        }

        // This pass covers fields with no carried evidence, using the schema's declared lookup
        // assignments instead.
        var declarationsByFieldId = lookups.AssignmentsFor(schema.Id, schema.Name);
        for (var index = 0; index < fields.Length; index++)
        {
            if (invalidated.Contains(index) || fields[index] is not { Verified: false } current
                || string.IsNullOrWhiteSpace(current.Value))
            {
                continue;
            }
            var countedValue = !string.Equals(current.Value, initial[index].Value, StringComparison.Ordinal);
            // A value changed by reapplication came from the new lookup itself, so it is left
            // alone.
            if (countedValue) continue;
            var definition = declarationsByFieldId.FirstOrDefault(field => string.Equals(field.Id, current.FieldId, StringComparison.Ordinal))
                ?? declarationsByFieldId.FirstOrDefault(field => field.Name.Equals(current.Name, StringComparison.OrdinalIgnoreCase));
            if (definition is null) continue;
            foreach (var assignment in LookupApplication.Assignments(definition))
            {
                if (string.IsNullOrWhiteSpace(assignment.SourceFieldId)
                    || assignment.SourceFieldId == definition.Id
                    || lookups.Rule(assignment.RuleId) is not { } rule) continue;
                var source = Array.FindIndex(fields, candidate => string.Equals(candidate.FieldId, assignment.SourceFieldId, StringComparison.Ordinal));
                if (source < 0)
                {
                    var sourceName = lookups.FieldName(assignment.SourceFieldId);
                    if (sourceName is not null)
                        source = Array.FindIndex(fields, candidate => candidate.Name.Equals(sourceName, StringComparison.OrdinalIgnoreCase));
                }
                // The field is flagged only when its source changed, the old source value matched
                // the rule and the new value does not.
                if (source < 0 || source == index || source >= firstReading.Count
                    || string.IsNullOrWhiteSpace(firstReading[source].Value)
                    || string.Equals(fields[source].Value, firstReading[source].Value, StringComparison.Ordinal)
                    || lookups.Resolve(assignment.RuleId, firstReading[source].Value)?.Match.Outcome != "matched"
                    || lookups.Resolve(assignment.RuleId, fields[source].Value)?.Match.Outcome == "matched")
                    continue;
                fields[index] = current with
                {
                    NeedsReview = true,
                    ValidationStatus = "warning",
                    ValidationMessage = $"Looked up from \"{firstReading[source].Value}\"; the closer reading reads \"{fields[source].Value}\", which matched nothing in {rule.Name}."
                };
                invalidated.Add(index);
                // One warning per field is enough, so the remaining assignments are not checked.
                break;
            }
        }
        // Defaults are filled last, after all warnings have been set.
        return FieldDefaultValues.Apply(fields, defaultFields).ToArray();
    }
}
