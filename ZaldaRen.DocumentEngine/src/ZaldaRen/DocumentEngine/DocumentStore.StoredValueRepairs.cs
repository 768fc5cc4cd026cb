using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Re-home one document's page range under the schema its answers teach.</summary>
    private static DocumentResult? ReadForType(DocumentResult document, JobDocumentTypeDefinition schema,
        IReadOnlyList<JobDocumentTypeDefinition> types)
    {
        // A match on the type name alone is not enough to skip: a stray unverified 'Document type'
        // field naming another known type still forces a re-home.
        bool retype = !document.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase);
        // The seeded placeholder type extracts no model fields, so a genuinely new
        // type's printed outcome arrives as a schema-filtered 'Document type' field.
        // Such a field declares the page's own type.
        bool declaresType = document.Fields.Any(field =>
            field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
            && !field.Verified && !field.Value.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)
            && types.Any(type => type.Name.Equals(field.Value, StringComparison.OrdinalIgnoreCase)));
        if (!retype && !declaresType)
        {
            return document;
        }

        // Answers standing under an unrelated type (another filename, say) are not this type's and must
        // not be revived by re-homing.
        DocumentResult? teachable = DocumentPipeline.WithAnswersMovedTo(
            document, ToDocumentTypeSchema(schema), types.Select(ToDocumentTypeSchema).ToList());
        // Null means the answers could not be moved under this schema, and callers then withhold
        // the document.
        if (teachable is null)
        {
            return null;
        }

        // Unverified 'Document type' fields are rewritten to the schema's name so the page no
        // longer declares another type.
        DocumentResult read = teachable with
        {
            Fields = teachable.Fields.Select(field =>
                    field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
                        && !field.Verified ? field with { Value = schema.Name } : field)
                .ToList()
        };

        // Fieldless schemas and documents with any not-read reason, on the document or a page, are
        // returned without being held for new-type fields.
        if (schema.Fields.Count == 0
            || !string.IsNullOrWhiteSpace(document.NotReadReason)
            || !document.Pages.All(page => string.IsNullOrWhiteSpace(page.NotReadReason)))
        {
            return read;
        }

        // A fieldless document-test type (the seeded Document type placeholder) re-homes
        // onto itself at read time. That is resolution, not evidence: holding it for a
        // field-teaching premise denies the read forever, worked or not. Only a
        // type that reaches real extraction - a fielded type - may hold for adoption.
        return HoldForNewTypeFields(read, schema.Name);
    }

    /// <summary>
    /// Settle one document by what its fields teach.
    /// </summary>
    private DocumentResult? SettledByLearning(
        JobDefinition job,
        DocumentResult document,
        HashSet<string> trusted,
        TypeEvidence? evidence,
        IReadOnlyList<DocumentTypeExample> examples,
        TypeProfileTuning tuned,
        out string? tuningUse)
    {
        tuningUse = null;
        // A case route is consulted only when the projection may retype; otherwise the
        // type-evidence suggestion is the fallback.
        DocumentTypeSuggestion? learned = DocumentPipeline.ProjectionMayRetype(document)
            ? evidence?.CaseRoute?.Suggest(document) : null;
        if (DocumentPipeline.ProjectionMayRetype(document) && (learned ?? evidence?.Suggest(document, _json)) is { } said)
        {
            JobDocumentTypeDefinition? learnedType = job.DocumentTypes.FirstOrDefault(type =>
                type.Status != "removed" && type.Name.Equals(said.SuggestedType, StringComparison.OrdinalIgnoreCase));
            // The route must be able to read this page under the type it claims
            // to know; a partial reading is withheld, never handed to extraction.
            if (learnedType is not null)
            {
                // A learned type the page cannot be re-homed under returns null rather than
                // falling through to example-based suggestion.
                if (ReadForType(document, learnedType, job.DocumentTypes) is not { } rehomedForType)
                {
                    return null;
                }
                // The original prediction and confidence are captured only on the first
                // assessment, when no type source was recorded yet, so later settles keep the
                // first reading.
                bool firstAssessment = string.IsNullOrWhiteSpace(document.DocumentTypeSource);
                return rehomedForType with
                {
                    DocumentType = learnedType.Name,
                    DocumentTypeId = learnedType.Id,
                    DocumentTypeSchemaVersion = learnedType.SchemaVersion,
                    DocumentTypeAnsweredBy = learned is null ? null : "case-learner",
                    DocumentTypeConfidence = said.Confidence,
                    DocumentTypeVerified = false,
                    DocumentTypeSource = "confirmed-examples",
                    DocumentTypeTrust = DocumentTypeTrustLevel.Provisional,
                    DocumentTypeExampleSupport = said.SupportingExamples,
                    DocumentTypeMatchingCues = said.MatchingCues,
                    DocumentTypeOriginalPrediction = firstAssessment
                        ? document.DocumentTypeOriginalPrediction ?? document.DocumentType
                        : document.DocumentTypeOriginalPrediction,
                    DocumentTypeOriginalConfidence = firstAssessment
                        ? document.DocumentTypeOriginalConfidence ?? document.DocumentTypeConfidence
                        : document.DocumentTypeOriginalConfidence,
                    // The agreement finding judged the PRINTED type. Case-proven
                    // answers are trained on the type they settled as - against anything
                    // else they fight the learner and earn a shape rule of their own -
                    // and any sibling these pages are near already refuses them.
                    TypeShapeAgreement = null,
                    // A route reading is reported as contradicting when the answers show
                    // a different shape: a default suggestion that merely collided with
                    // one sibling word must not outlive the page being settled as a type
                    // its own shape proves.
                    NeedsReview = true
                };
            }
        }
        HashSet<string> teachable = DocumentTypeSuggestionEngine.TermsOf(
            DocumentTypeSuggestionEngine.BuildFeaturesJson(document, _json), _json);
        DocumentTypeSuggestion? suggestion = DocumentTypeSuggestionEngine.Suggest(teachable, document.Id, examples, _json, tuned);
        // An example suggestion counts only for a type in the trusted set; any other suggestion
        // leaves the document unsettled.
        if (suggestion is null || !trusted.Contains(suggestion.SuggestedType))
        {
            return null;
        }
        JobDocumentTypeDefinition? schema = job.DocumentTypes.FirstOrDefault(type =>
            type.Name.Equals(suggestion.SuggestedType, StringComparison.OrdinalIgnoreCase));
        if (schema is null)
        {
            return null;
        }

        // The type's own shape outweighs a page being near-identical to confirmed
        // examples of ANOTHER type (AYA1642): differing structure is the established
        // type's word, not a mixup. Only shape countersigns - catch-all rules and a
        // vote against the type's own examples never win over them, and a 0.7
        // suggestion must clear the confidence the page already holds.
        if (!document.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)
            && evidence?.Supports(document, _json) == true)
        {
            return null;
        }

        // A page already typed with confidence as one of the job's own types moves
        // only for a clearly stronger suggestion.
        if (!document.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)

            && job.DocumentTypes.Any(type => type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))

            && document.DocumentTypeConfidence >= 0.7

            && suggestion.Confidence < document.DocumentTypeConfidence + 0.15)

        {
            return null;
        }

        // A weighed shape rule blocks learned hops the same way it blocks the
        // fitter's: among the job's types, the page's own terms weigh toward a
        // sibling by more than half their whole resemblance.
        if (!document.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)
            && DocumentPipeline.HoldSameShapeTypeConflict(document, job.DocumentTypes.Select(type => type.Name)))

        {

            return null;

        }
        DocumentResult? rehomed = ReadForType(document, schema, job.DocumentTypes);
        if (rehomed is null)
        {
            return null;
        }
        // tuningUse is set only once the document is actually settled, so a withheld hop records
        // no tuning.
        tuningUse = schema.Name;
        bool first = string.IsNullOrWhiteSpace(document.DocumentTypeSource);
        DocumentResult settled = rehomed with
        {
            DocumentType = schema.Name,
            DocumentTypeId = schema.Id,
            DocumentTypeSchemaVersion = schema.SchemaVersion,
            DocumentTypeConfidence = Math.Max(document.DocumentTypeConfidence, suggestion.Confidence),
            DocumentTypeVerified = false,
            DocumentTypeSource = "confirmed-examples",
            DocumentTypeTrust = DocumentTypeTrustLevel.AuthorizedLearned,
            DocumentTypeExampleSupport = suggestion.SupportingExamples,
            DocumentTypeMatchingCues = suggestion.MatchingCues,
            DocumentTypeOriginalPrediction = first
                ? document.DocumentTypeOriginalPrediction ?? document.DocumentType
                : document.DocumentTypeOriginalPrediction,
            DocumentTypeOriginalConfidence = first
                ? document.DocumentTypeOriginalConfidence ?? document.DocumentTypeConfidence
                : document.DocumentTypeOriginalConfidence,
            // The printed-layout gate and the evidence hand-off both key off a recorded
            // disagreement; once the evidence settles the page against those very examples
            // the disagreement is resolved, and a stale note would make the next read of
            // the job refuse its own work as a printed-layout mismatch.
            // A case-proven reading settles the document AS the absolved type, so a
            // contradiction with a sibling's terms is withdrawn here; the decision
            // reasons stay on the document for the reviewer, who chooses.
            TypeShapeAgreement = document.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)
                && DocumentPipeline.ShapeCountDescribesType(document) ? document.TypeShapeAgreement : null
        };
        return settled;
    }

    public int RepairAccountingSigns(string jobId, bool forOperator = false)
    {
        using Guard guard = EnterWarmed(jobId, null, () => Enter("RepairAccountingSigns"), forOperator, false);

        // Rows an operator corrected are theirs; the repair leaves them as they stand.
        HashSet<string> operatorRows = new(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            // The LIKE pattern covers every line-item correction kind; targets are
            // "documentId:rowNumber" keys.
            command.CommandText = "SELECT target_id FROM correction_events\nWHERE job_id = $jobId AND kind LIKE 'line-item-%';";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                operatorRows.Add(reader.GetString(0));
            }
        }

        var repaired = 0;
        using var transaction = _connection.BeginTransaction();
        List<string> batchIds = BatchIdsOf(transaction, jobId);

        // Fields whose confirmed values were negative under their type.
        HashSet<string> negativeTruth = new(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT t.verified_type, o.field_name, o.verified_value\nFROM field_value_observations o\n{TypeByDocumentJoin}\nWHERE o.job_id = $jobId AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL AND {TeachesField("o", "$jobId")};";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (IsNegativeAmount(reader.GetString(2)))
                {
                    negativeTruth.Add(TypeFieldKey(reader.GetString(0), reader.GetString(1)));
                }
            }
        }

        // Both passes over the batches run inside one transaction, so the negative-truth set and
        // the rewrite see the same stored state.
        Dictionary<string, HashSet<string>> untaught = ReadRetiredLearningFields(jobId, transaction, _connection);
        foreach (string batchId in batchIds)
        {
            foreach (DocumentResult document in ReadBatch(transaction, jobId, batchId)?.Documents ?? Array.Empty<DocumentResult>())
            {
                // Verified negatives from the stored documents also teach the key, except fields
                // the untaught set excludes for that document, so a field marked untaught never
                // makes its type's field negative.
                foreach (FieldResult negative in document.Fields.Where(field =>
                    field.Verified && IsNegativeAmount(field.Value)
                    && (!untaught.TryGetValue(document.Id, out HashSet<string>? untaughtFields) || !untaughtFields.Contains(field.Name))))
                {
                    negativeTruth.Add(TypeFieldKey(document.DocumentType, negative.Name));
                }
            }
        }

        foreach (string batchId in batchIds)
        {
            ProcessResult? stored = ReadBatch(transaction, jobId, batchId);
            if (stored is null)
            {
                continue;
            }

            var touched = false;
            var repairedDocuments = stored.Documents
                .Select(document =>
                {
                    // Confirmed documents and confirmed copies are never rewritten, even if they
                    // match.
                    if (document.ConfirmedAsWhole || IsConfirmedCopy(document))
                    {
                        return document;
                    }
                    // Only a page whose text shows brackets can carry a bracketed sign.
                    string printed = string.Join(" ", document.Pages.Select(page => page.Text ?? string.Empty));
                    // Cheap pre-check: with no opening bracket anywhere in the page text, no field
                    // or row can qualify.
                    if (printed.Length == 0 || !printed.Contains('('))
                    {
                        return document;
                    }
                    var fields = document.Fields.Select(field =>
                    {
                        // Only fields whose type-and-name pair has a confirmed negative value
                        // somewhere in the job are candidates, so a positive reading of a field
                        // that is never negative stays positive.
                        if (field.Verified
                            || !negativeTruth.Contains(TypeFieldKey(document.DocumentType, field.Name)))
                        {
                            return field;
                        }
                        // A field without a kind is treated as currency; any other kind is never
                        // re-signed.
                        string fieldKind = field.FieldKind ?? "currency";
                        if (!fieldKind.Equals("currency", StringComparison.OrdinalIgnoreCase)
                            && !fieldKind.Equals("number", StringComparison.OrdinalIgnoreCase))
                        {
                            return field;
                        }
                        string raw = field.Value.Trim();
                        // A value already carrying a sign was read as negative and is not wrapped
                        // a second time.
                        if (raw.StartsWith('(') || raw.StartsWith('-'))
                        {
                            return field;
                        }
                        // Only a valid, strictly positive canonical amount can gain a bracket;
                        // zero, negatives and unparseable values stay as read.
                        if (FieldValueInterpreter.Interpret(fieldKind, raw) is not { Status: "valid", CanonicalValue: { } canonical }
                            || !decimal.TryParse(canonical, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount)
                            || amount <= 0)
                        {
                            return field;
                        }
                        // A value printed both in and out of brackets is undecidable here.
                        if (!PrintedInBrackets(printed, amount) || PrintedWithoutBrackets(printed, amount))
                        {
                            return field;
                        }
                        // The raw text is wrapped rather than negated so the interpreter produces
                        // the canonical negative itself; if it rejects the bracketed form the
                        // field is left unchanged.
                        string bracketed = "(" + raw + ")";
                        FieldInterpretation candidate = FieldValueInterpreter.Interpret(fieldKind, bracketed);
                        if (candidate.Status != "valid")
                        {
                            return field;
                        }
                        touched = true;
                        repaired++;
                        return field with
                        {
                            Value = bracketed,
                            CanonicalValue = candidate.CanonicalValue,
                            ValidationStatus = candidate.Status,
                            ValidationMessage = candidate.Message
                        };
                    }).ToList();
                    if (!fields.SequenceEqual(document.Fields))
                    {
                        document = document with { Fields = fields };
                    }
                    var rows = document.LineItems.Select(row =>
                    {
                        // Row keys are "documentId:rowNumber", the same form the correction-event
                        // targets are matched against.
                        if (row.Verified || operatorRows.Contains($"{document.Id}:{row.RowNumber}"))
                        {
                            return row;
                        }
                        // Rows are flipped only by their own evidence lines, not the whole page,
                        // and unlike fields they need no confirmed-negative example; a positive
                        // amount printed in brackets on its line is enough.
                        if (row.Amount is not { } amount || amount <= 0)
                        {
                            return row;
                        }
                        string? lines = RowPrintedLines(document, row);
                        if (lines is null || !PrintedInBrackets(lines, amount))
                        {
                            return row;
                        }
                        touched = true;
                        repaired++;
                        return row with
                        {
                            Amount = -amount,
                            ArithmeticValidated = DocumentPipeline.LineItemBalances(row.Quantity, row.UnitPrice, -amount, row.Description)
                        };
                    }).ToList();
                    return rows.SequenceEqual(document.LineItems) ? document : document with { LineItems = rows };
                })
                .ToList();
            // Only batches that changed are saved and their rewritten documents queued for
            // resettling; untouched batches cost no write.
            if (touched)
            {
                SaveBatch(transaction, jobId, stored with { Documents = repairedDocuments });
                NoteOwedResettle(jobId, stored.BatchId, RewrittenDocumentIds(stored.Documents, repairedDocuments));
            }
        }
        // Nothing is committed until every batch is processed, so a failure part way leaves the
        // job as it was.
        transaction.Commit();
        // The count adds fields and line-item rows together.
        return repaired;
    }

    public int RevalidateStoredFieldValues(string jobId, bool forOperator = false)
    {
        using Guard guard = EnterWarmed(jobId, null, () => Enter("RevalidateStoredFieldValues"), forOperator, false);
        JobDefinition? job = ReadJob(jobId);
        if (job is null)
        {
            return 0;
        }

        var cleared = 0;
        using var transaction = _connection.BeginTransaction();
        foreach (string batchId in BatchIdsOf(transaction, jobId))
        {
            ProcessResult? stored = ReadBatch(transaction, jobId, batchId);
            if (stored is null)
            {
                continue;
            }

            var touched = false;
            var revalidated = stored.Documents
                .Select(document =>
                {
                    // Confirmed originals and confirmed copies stay as they stand.
                    if (document.ConfirmedAsWhole || IsConfirmedCopy(document))
                    {
                        return document;
                    }
                    // Only OCR that never showed brackets at all stays untouchable; a
                    // printed NEGATIVE reading for a positive value counts, and amounts
                    // the text reading itself found negative stay as read.
                    string printed = string.Join(" ", document.Pages.Select(page => page.Text ?? string.Empty));
                    if (printed.Length == 0 || !printed.Contains('('))
                    {
                        return document;
                    }
                    var fields = document.Fields.Select(field =>
                    {
                        if (field.Verified)
                        {
                            return field;
                        }
                        string fieldKind = field.FieldKind ?? "currency";
                        if (!fieldKind.Equals("currency", StringComparison.OrdinalIgnoreCase)
                            && !fieldKind.Equals("number", StringComparison.OrdinalIgnoreCase))
                        {
                            return field;
                        }
                        string raw = field.Value.Trim();
                        if (raw.StartsWith('(') || raw.StartsWith('-'))
                        {
                            return field;
                        }
                        // Unlike the sign repair, this pass needs no confirmed negative for the
                        // field: any unverified currency or number field printed only in brackets
                        // is re-signed.
                        string? canonical = FieldValueInterpreter.Interpret(fieldKind, raw) is { Status: "valid" } widened
                            ? widened.CanonicalValue : null;
                        if (canonical is null || !decimal.TryParse(canonical, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
                        {
                            return field;
                        }
                        bool reading = PrintedInBrackets(printed, amount);
                        bool counter = PrintedWithoutBrackets(printed, amount);
                        if (!reading || counter)
                        {
                            // The value printed in BOTH senses is undecidable here; the
                            // person at it sees the page.
                            return field;
                        }
                        string bracketed = "(" + raw + ")";
                        FieldInterpretation candidate = FieldValueInterpreter.Interpret(fieldKind, bracketed);
                        if (candidate.Status != "valid")
                        {
                            return field;
                        }
                        touched = true;
                        cleared++; // the revalidation this counts
                        return field with
                        {
                            Value = bracketed,
                            CanonicalValue = candidate.CanonicalValue,
                            ValidationStatus = candidate.Status,
                            ValidationMessage = candidate.Message
                        };
                    }).ToList();
                    // Equivalence rather than reference equality decides whether the document is
                    // replaced.
                    return DocumentPipeline.Equivalent(fields, document.Fields) ? document : document with { Fields = fields };
                })
                .ToList();
            if (touched)
            {
                SaveBatch(transaction, jobId, stored with { Documents = revalidated });
                NoteOwedResettle(jobId, stored.BatchId, RewrittenDocumentIds(stored.Documents, revalidated));
            }
        }
        transaction.Commit();
        // The count is the number of fields re-signed.
        return cleared;
    }

    private static string? RowPrintedLines(DocumentResult document, LineItemRow row)
    {
        IReadOnlyList<int>? evidence = row.EvidenceLineIndexes;
        // A row with no evidence lines cannot be checked against print, so it is never flipped.
        if (evidence is null || evidence.Count <= 0)
        {
            return null;
        }

        // Take(2) is enough to tell one matching page from several; a row whose page number is
        // missing or repeated gives no evidence text.
        List<PageResult> pages = document.Pages.Where(page => page.Number == row.PageNumber).Take(2).ToList();
        if (pages.Count != 1)
        {
            return null;
        }

        PageResult onPage = pages[0];
        string[]? textLines = null;
        List<string> lines = [];
        foreach (int index in row.EvidenceLineIndexes.Distinct())
        {
            if (index < 0)
            {
                continue;
            }
            // Each evidence index is resolved from the most structured source first: the page's
            // line list, then its words on that line ordered left to right, then the raw text
            // split on newlines. An index no source covers is dropped silently.
            string? line = index < onPage.Lines.Count ? onPage.Lines[index].Text : null;
            if (line is null)
            {
                List<string> words = onPage.Words
                    .Where(word => word.LineIndex == index)
                    .OrderBy(word => word.Box.X)
                    .Select(word => word.Text)
                    .ToList();
                if (words.Count > 0)
                {
                    line = string.Join(' ', words);
                }
            }
            if (line is null)
            {
                textLines ??= Regex.Split(onPage.Text ?? string.Empty, @"\r?\n");
                if (index < textLines.Length)
                {
                    line = textLines[index];
                }
            }
            if (line is not null)
            {
                lines.Add(line);
            }
        }
        // Null means no evidence could be read, and the caller then leaves the row's sign alone.
        return lines.Count != 0 ? string.Join("\n", lines) : null;
    }

    private static bool PrintedWithoutBrackets(string printed, decimal amount)
    {
        decimal magnitude = Math.Abs(amount);
        foreach (string form in new[]
        {
            magnitude.ToString("#,##0.00", CultureInfo.InvariantCulture),
            magnitude.ToString("0.00", CultureInfo.InvariantCulture)
        })
        {
            // A match counts as unbracketed only when no digit, dot or comma precedes it, no
            // opening bracket (with optional currency sign) sits just before it, and no digit
            // follows. For 1234.5 the forms tried are "1,234.50" and "0.00"-style "1234.50", so
            // "(1,234.50)" does not count here but "Total 1,234.50" does.
            string pattern = @"(?<![\d.,])(?<!\(\s*[$€£¥]?\s*)" + Regex.Escape(form) + @"(?![\d])";
            if (Regex.IsMatch(printed, pattern, RegexOptions.CultureInvariant))
            {
                return true;
            }
        }
        return false;
    }

    private static bool PrintedInBrackets(string printed, decimal amount)
    {
        decimal magnitude = Math.Abs(amount);
        foreach (string form in new[]
        {
            magnitude.ToString("#,##0.00", CultureInfo.InvariantCulture),
            magnitude.ToString("0.00", CultureInfo.InvariantCulture)
        })
        {
            // Whitespace and one currency sign may sit inside the brackets: "( $ 1,234.50 )"
            // matches. Only the two-decimal forms are tried, so a page printing "(1,234.5)" is not
            // seen as bracketed.
            string pattern = @"\(\s*[$€£¥]?\s*" + Regex.Escape(form) + @"\s*\)";
            if (Regex.IsMatch(printed, pattern, RegexOptions.CultureInvariant))
            {
                return true;
            }
        }
        return false;
    }

    private List<string> BatchIdsOf(SqliteTransaction transaction, string jobId)
    {
        List<string> ids = [];
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetString(0));
        }
        return ids;
    }

    private ProcessResult? ReadBatch(SqliteTransaction transaction, string jobId, string batchId)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId LIMIT 1;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        if (command.ExecuteScalar() is not string raw)
        {
            return null;
        }
        return HydrateBatch(JsonSerializer.Deserialize<ProcessResult>(raw, _json), transaction.Connection, transaction);
    }

    /// <summary>Read-only per-area accuracy snapshot.</summary>
    public IReadOnlyList<JobAreaAccuracy> GetJobAccuracy(string jobId)
        => ReadSnapshot<IReadOnlyList<JobAreaAccuracy>>((connection, transaction) =>
            ReadJobAccuracy(connection, transaction, jobId));
}
