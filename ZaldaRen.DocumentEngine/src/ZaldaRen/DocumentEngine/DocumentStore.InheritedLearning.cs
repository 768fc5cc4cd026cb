/*
 * Imports a job template into the SQLite-backed store. It converts template match-ladder and field
 * settings into store definitions, and writes the template's learned layouts, field maps, table
 * maps and numeric table maps for a job in one transaction. It also picks a free job name and
 * either publishes or rolls back a staged import, identified by a job id plus import token in
 * job_imports. ApplyJobTemplate applies the template, can restore a training set from the template
 * file, records the template's origin and merges learner-version notes into the result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// A missing ladder falls back to exact matching only, with a minimum score of 0.92, a
    /// runner-up margin of 0.05 and no normalisation. A present ladder is carried over as is,
    /// except that its normalisation switches go into a new ordinal-keyed dictionary.
    /// </summary>
    private static MatchLadderSettings ImportedLadder(JobTemplateMatchLadder ladder)
        => ladder == null
            ? new MatchLadderSettings(
                Exact: true,
                CharacterConfusion: false,
                Fuzzy: false,
                MinimumScore: 0.92,
                RunnerUpMargin: 0.05,
                Normalisation: null)
            : new MatchLadderSettings(
                ladder.Exact,
                ladder.CharacterConfusion,
                ladder.Fuzzy,
                ladder.MinimumScore,
                ladder.RunnerUpMargin,
                ladder.Normalisation == null
                    ? null
                    : new Dictionary<string, bool>(
                        ladder.Normalisation,
                        StringComparer.Ordinal));

    /// <summary>
    /// Field and rule ids from the template are translated through fieldIds and ruleIds. A field
    /// whose id has no mapping gets a fresh GUID, so the result always has an id.
    /// </summary>
    private static JobFieldDefinition ImportedField(
        JobTemplateField field,
        IReadOnlyDictionary<string, string> fieldIds,
        IReadOnlyDictionary<string, string> ruleIds)
    {
        var fieldId = fieldIds.TryGetValue(field.Id, out var mappedFieldId)
            ? mappedFieldId
            : Guid.NewGuid().ToString();
        // A corrupt or edited file may carry a reference that cannot resolve in
        // this destination. Dropping just that reference is safer than losing the
        // rest of an otherwise valid setup.
        var lookups = (field.Lookups ?? Array.Empty<JobTemplateFieldLookup>())
            .Where(assignment => ruleIds.ContainsKey(assignment.RuleId))
            .Select(assignment =>
            {
                // The indexer cannot miss here, because the Where above kept only assignments
                // whose rule id is in ruleIds.
                var ruleId = ruleIds[assignment.RuleId];
                // An empty source field, or one with no mapping in fieldIds, becomes null instead
                // of keeping an id from the template's own numbering.
                return new FieldLookupAssignment(
                    RuleId: ruleId,
                    SourceFieldId: assignment.SourceFieldId is { Length: > 0 } source
                        && fieldIds.TryGetValue(source, out var mappedSourceId)
                            ? mappedSourceId
                            : null,
                    NoMatchBehaviour: assignment.NoMatchBehaviour);
            })
            .ToList();
        var repairUnbalancedQuantity = field.RepairUnbalancedQuantity;
        // A review threshold whose source is "auto" is dropped, so both ReviewBelow and
        // ReviewBelowSource end up null. Any other source keeps the template's ReviewBelow value,
        // which may itself be null.
        var reviewBelow = string.Equals(
            DocumentStore.NullIfWhiteSpace(field.ReviewBelowSource), "auto", StringComparison.Ordinal)
            ? null
            : field.ReviewBelow;
        // ReviewBelowSource follows the threshold. It is null when there is no threshold;
        // otherwise it is the template's non-blank source, or CalibrationEndedByOperator. For
        // example, ReviewBelow 0.8 with a blank source is stored as 0.8 with
        // CalibrationEndedByOperator.
        return new JobFieldDefinition(
            Id: fieldId,
            Name: field.Name,
            SemanticId: field.SemanticId,
            Kind: field.Kind,
            Required: field.Required,
            ReadText: field.ReadText,
            ReadBarcode: field.ReadBarcode,
            Description: field.Description,
            Multiple: field.Multiple,
            Position: field.Position,
            BarcodeSymbology: field.BarcodeSymbology,
            BarcodeValuePrefix: field.BarcodeValuePrefix,
            ValuePattern: field.ValuePattern,
            FormatExample: field.FormatExample,
            ReadingInstruction: NullIfWhiteSpace(field.ReadingInstruction),
            LearnedFromCount: field.LearnedFromCount,
            ShiftLineItemColumns: field.ShiftLineItemColumns,
            Lookups: lookups,
            RepairUnbalancedQuantity: repairUnbalancedQuantity,
            ReviewBelow: reviewBelow,
            ReviewBelowSource: reviewBelow is null
                ? null
                : NullIfWhiteSpace(field.ReviewBelowSource) ?? DocumentStore.CalibrationEndedByOperator,
            DefaultValue: field.DefaultValue,
            AskAi: field.AskAi)
        { TableReadingPlan = field.TableReadingPlan?.ToPlan() };
    }

    /// <summary>
    /// Returns counts of layouts, field maps, table maps and numeric maps written. Nothing is
    /// written and all four counts are zero when there is no learning or no layouts. All inserts
    /// share one transaction, so an exception before Commit leaves none of them stored.
    /// </summary>
    private CarriedLearning WriteInheritedLearning(
        string jobId,
        string? originJobName,
        JobTemplateLearned learned,
        IReadOnlyDictionary<string, string> layoutIds,
        IReadOnlyDictionary<string, string> familyIds)
    {
        if (learned == null || learned.Layouts.Count == 0)
            return new CarriedLearning(0, 0, 0, 0);
        // This label goes into origin_job on every layout row when the template carries no usable
        // job name.
        var origin = NullIfWhiteSpace(originJobName) ?? "another workstation";
        // One ISO 8601 round-trip timestamp is shared by every row of this import.
        var now = DateTimeOffset.UtcNow.ToString("O");
        using var transaction = _connection.BeginTransaction();
        // The job check runs inside the same transaction as the inserts, so a job that is missing
        // or marked deleted never receives learning.
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId))
            throw new InvalidOperationException(
                "That job was permanently deleted, so its imported learning was not saved.");
        foreach (var layout in learned.Layouts)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // INSERT OR REPLACE means a row colliding with an existing one on the table's unique
            // key is overwritten rather than failing the import.
            command.CommandText = """
INSERT OR REPLACE INTO inherited_layouts (
    job_id, layout_id, document_type, member_types_json, marks_json, family,
    separating_json, distinguishing_json, has_contrast, ink_json, origin_job, imported_at)
VALUES ($jobId, $layout, $type, $members, $marks, $family,
    $separating, $distinguishing, $contrast, $ink, $origin, $at);
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            // Unlike the map loops below, a layout whose id is missing from layoutIds throws
            // KeyNotFoundException and aborts the whole import rather than being skipped.
            command.Parameters.AddWithValue("$layout", layoutIds[layout.Id]);
            command.Parameters.AddWithValue("$type", layout.DocumentType ?? string.Empty);
            command.Parameters.AddWithValue("$members",
                JsonSerializer.Serialize(layout.MemberTypes ?? Array.Empty<string>()));
            command.Parameters.AddWithValue("$marks", JsonSerializer.Serialize(
                layout.Marks ?? Array.Empty<IReadOnlyList<string>>()));
            // A family name is stored only when it maps through familyIds; an empty or unmapped
            // family becomes NULL.
            command.Parameters.AddWithValue("$family",
                layout.Family is { Length: > 0 } family && familyIds.TryGetValue(family, out var familyId)
                    ? familyId
                    : DBNull.Value);
            command.Parameters.AddWithValue("$separating",
                layout.Separating == null ? DBNull.Value : JsonSerializer.Serialize(layout.Separating));
            command.Parameters.AddWithValue("$distinguishing",
                layout.Distinguishing == null ? DBNull.Value : JsonSerializer.Serialize(layout.Distinguishing));
            // The nullable flag becomes a three-way column: 1 for true, 0 for false, NULL when
            // unknown.
            command.Parameters.AddWithValue("$contrast",
                layout.HasContrast is { } contrast ? contrast ? 1 : 0 : DBNull.Value);
            // Null or empty ink is stored as NULL. Otherwise each grid is materialised to an array
            // before the list of grids is serialised as JSON.
            command.Parameters.AddWithValue("$ink", layout.Ink is { Count: > 0 }
                ? JsonSerializer.Serialize(
                    layout.Ink.Select(grid => grid.ToArray()).ToList())
                : DBNull.Value);
            command.Parameters.AddWithValue("$origin", origin);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
        }
        var fieldMapCount = 0;
        foreach (var map in learned.FieldMaps ?? Array.Empty<JobTemplateFieldMap>())
        {
            // Field maps for layouts that were not imported are skipped and left out of the count.
            if (!layoutIds.TryGetValue(map.LayoutId, out var outcomeLayoutId)) continue;
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR REPLACE INTO inherited_layout_field_maps
    (job_id, layout_id, field_name, strategy, anchor, value_line_count, built_from, imported_at)
VALUES ($jobId, $layout, $field, $strategy, $anchor, $lines, $from, $at);
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$layout", outcomeLayoutId);
            command.Parameters.AddWithValue("$field", map.FieldName);
            command.Parameters.AddWithValue("$strategy", map.Strategy);
            command.Parameters.AddWithValue("$anchor", map.Anchor);
            command.Parameters.AddWithValue("$lines", map.ValueLineCount);
            command.Parameters.AddWithValue("$from", map.BuiltFromExamples);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
            fieldMapCount++;
        }
        var tableMapCount = 0;
        foreach (var map in learned.TableMaps ?? Array.Empty<JobTemplateTableMap>())
        {
            if (!layoutIds.TryGetValue(map.LayoutId, out var tableLayoutId)) continue;
            // A description separator, when present, must be the ASCII hyphen or one of the
            // Unicode hyphen and dash characters listed; any other character skips the whole table
            // map. A null separator is allowed.
            if (map.DescriptionSeparator is { } separator
                && separator is not ('-' or '‐' or '‑' or '‒' or '–' or '—')) continue;
            // Header anchors and variants that LayoutTableMapper rejects skip the map instead of
            // storing an unusable header.
            if (!LayoutTableMapper.ValidHeaders(map.HeaderAnchor, map.HeaderVariants)) continue;
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR REPLACE INTO inherited_layout_table_maps
    (job_id, layout_id, header_anchor, footer_anchor, built_from, renderer_version, imported_at, description_separator, header_variants)
VALUES ($jobId, $layout, $header, $footer, $from, $renderer, $at, $separator, $headers);
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$layout", tableLayoutId);
            command.Parameters.AddWithValue("$header", map.HeaderAnchor);
            // Every table marker is stored as SQLite NULL (not JSON null) when absent.
            command.Parameters.AddWithValue("$headers",
                map.HeaderVariants is null ? DBNull.Value : JsonSerializer.Serialize(map.HeaderVariants, _json));
            // The separator character is stored as a one-character string, or NULL when absent.
            command.Parameters.AddWithValue("$separator", (object?)map.DescriptionSeparator?.ToString() ?? DBNull.Value);
            command.Parameters.AddWithValue("$footer", map.FooterAnchor);
            command.Parameters.AddWithValue("$from", map.BuiltFromExamples);
            command.Parameters.AddWithValue("$renderer", map.RendererVersion);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
            tableMapCount++;
        }
        var numericMapCount = 0;
        foreach (var map in learned.NumericTableMaps ?? Array.Empty<JobTemplateNumericTableMap>())
        {
            // A numeric map is kept only if its renderer version is supported, its layout was
            // imported and its column positions and footer pass ValidNumericTableMap.
            if (!LayoutNumericTableMapper.SupportedRenderer(map.RendererVersion)
                || !layoutIds.TryGetValue(map.LayoutId, out var numericLayoutId)
                || !ValidNumericTableMap(
                    map.QuantityFromRight,
                    map.UnitPriceFromRight,
                    map.AmountFromRight,
                    map.FooterAnchor))
            {
                continue;
            }
            // Evidence is rewritten by AnonymiseNumericMapEvidence before storage. A null result
            // means the evidence could not be used, and the map is skipped.
            var evidence = AnonymiseNumericMapEvidence(
                map.EvidenceJson,
                map.BuiltFromDocuments,
                map.SupportingRows,
                map.RefusedRows);
            if (evidence == null)
                continue;
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT OR REPLACE INTO inherited_layout_numeric_table_maps
    (job_id, layout_id, quantity_from_right, unit_price_from_right,
     amount_from_right, footer_anchor, built_from_documents,
     supporting_rows, refused_rows, evidence_json,
     renderer_version, imported_at)
VALUES
    ($jobId, $layout, $quantity, $unitPrice, $amount, $footer,
     $documents, $supporting, $refused, $evidence, $renderer, $at);
""";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$layout", numericLayoutId);
            command.Parameters.AddWithValue("$quantity", map.QuantityFromRight);
            command.Parameters.AddWithValue("$unitPrice", map.UnitPriceFromRight);
            command.Parameters.AddWithValue("$amount", map.AmountFromRight);
            command.Parameters.AddWithValue("$footer", map.FooterAnchor);
            command.Parameters.AddWithValue("$documents", map.BuiltFromDocuments);
            command.Parameters.AddWithValue("$supporting", map.SupportingRows);
            command.Parameters.AddWithValue("$refused", map.RefusedRows);
            command.Parameters.AddWithValue("$evidence", evidence);
            command.Parameters.AddWithValue("$renderer", map.RendererVersion);
            command.Parameters.AddWithValue("$at", now);
            command.ExecuteNonQuery();
            numericMapCount++;
        }
        // The layout count is the full input count, because every layout was either inserted or
        // made the method throw before this point.
        transaction.Commit();
        return new CarriedLearning(learned.Layouts.Count, fieldMapCount, tableMapCount, numericMapCount);
    }

    /// <summary>
    /// Job names are compared case-insensitively against every existing name. A free name is
    /// returned unchanged with Changed false. Otherwise suffixes " (2)" up to " (999)" are tried in
    /// order, so if "Invoices" and "Invoices (2)" exist the result is "Invoices (3)". The name is
    /// cut so the result stays within 160 characters: with " (2)", a 170-character name keeps its
    /// first 156 characters, trimmed of trailing spaces. When every ordinal is taken, it throws.
    /// </summary>
    private (string Name, bool Changed) FreeJobName(string requested)
    {
        // Names are identities, not decorative labels. Carrying a valid name
        // forward therefore means choosing the next unoccupied name explicitly.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var select = _connection.CreateCommand())
        {
            select.CommandText = "SELECT name FROM jobs;";
            using var reader = select.ExecuteReader();
            while (reader.Read()) existing.Add(reader.GetString(0));
        }
        if (!existing.Contains(requested)) return (requested, false);
        for (var ordinal = 2; ordinal < 1000; ordinal++)
        {
            var suffix = " (" + ordinal + ")";
            var prefix = requested.Length + suffix.Length <= 160
                ? requested
                : requested[..(160 - suffix.Length)].TrimEnd();
            var candidate = prefix + suffix;
            if (!existing.Contains(candidate)) return (candidate, true);
        }
        throw new InvalidDataException("There are already too many jobs named \"" + requested + "\".");
    }

    /// <summary>
    /// Publishes a staged import by removing its job_imports marker. This only happens if the
    /// marker matches both job id and token and the job row still exists.
    /// </summary>
    private void CompleteImportedJob(string jobId, string importToken)
    {
        using var transaction = _connection.BeginTransaction();
        using var clear = _connection.CreateCommand();
        clear.Transaction = transaction;
        clear.CommandText = """
DELETE FROM job_imports
WHERE job_id=$jobId AND import_token=$token
  AND EXISTS (SELECT 1 FROM jobs WHERE jobs.job_id=job_imports.job_id);
""";
        clear.Parameters.AddWithValue("$jobId", jobId);
        clear.Parameters.AddWithValue("$token", importToken);
        // Exactly one marker row must go. Any other count throws before Commit, so the marker
        // delete is not committed.
        if (clear.ExecuteNonQuery() != 1)
            throw new InvalidOperationException(
                "The staged job setup lost its exact publication marker.");
        transaction.Commit();
    }

    /// <summary>
    /// Rolls back a staged import by deleting the job's inherited learning and rules, recording the
    /// job in deleted_jobs and removing the job row. A second call finds no marker and returns
    /// without changing anything.
    /// </summary>
    private void DiscardImportedJob(string jobId, string importToken)
    {
        using var transaction = _connection.BeginTransaction();
        using (var current = _connection.CreateCommand())
        {
            current.Transaction = transaction;
            current.CommandText = """
SELECT 1 FROM job_imports
WHERE job_id=$jobId AND import_token=$token;
""";
            current.Parameters.AddWithValue("$jobId", jobId);
            current.Parameters.AddWithValue("$token", importToken);
            // A previous rollback or normal completion already removed it.
            if (current.ExecuteScalar() == null)
            {
                transaction.Commit();
                return;
            }
        }
        // The maps keyed by layout are cleared before inherited_layouts itself. Every name is a
        // fixed literal, which is what makes the interpolation into SQL below acceptable.
        foreach (var table in new[]
        {
            "inherited_layout_field_maps",
            "inherited_layout_table_maps",
            "inherited_layout_numeric_table_maps",
            "inherited_layouts",
            "inherited_fast_reader_readings",
            "inherited_reader_comparisons",
            "inherited_confirmed_shapes",
            "job_junk_shape_tuning",
            "searched_rules",
            "table_barrage_rules",
            "lookup_rules",
            "data_tables"
        })
        {
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = $"DELETE FROM {table} WHERE job_id=$jobId;";
            delete.Parameters.AddWithValue("$jobId", jobId);
            delete.ExecuteNonQuery();
        }
        // ON CONFLICT DO NOTHING keeps an earlier deleted_at if the job is already recorded as
        // deleted.
        using (var tombstone = _connection.CreateCommand())
        {
            tombstone.Transaction = transaction;
            tombstone.CommandText = """
INSERT INTO deleted_jobs(job_id,deleted_at)
VALUES($jobId,$at)
ON CONFLICT(job_id) DO NOTHING;
""";
            tombstone.Parameters.AddWithValue("$jobId", jobId);
            tombstone.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            tombstone.ExecuteNonQuery();
        }
        using (var delete = _connection.CreateCommand())
        {
            delete.Transaction = transaction;
            // The job row is deleted only while its marker with this exact token still exists. If
            // the row count is not one, the method throws, and the learning deletes and the
            // deleted_jobs entry are not committed.
            delete.CommandText = """
DELETE FROM jobs
WHERE job_id=$jobId AND EXISTS (
    SELECT 1 FROM job_imports importing
    WHERE importing.job_id=jobs.job_id
      AND importing.import_token=$token);
""";
            delete.Parameters.AddWithValue("$jobId", jobId);
            delete.Parameters.AddWithValue("$token", importToken);
            if (delete.ExecuteNonQuery() != 1)
                throw new InvalidOperationException(
                    "The staged job setup changed before rollback completed.");
        }
        transaction.Commit();
        // Cached readings for the job are forgotten only after the database changes are committed.
        ForgetJobReadings(jobId);
    }

    /// <summary>
    /// Builds one string from the column names and rows: values are joined with U+001F and each
    /// record ends with U+001E. It returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex
    /// digits. Columns ["a","b"] with one row ["1","2"] hash "a␟b␞1␟2␞". An empty row list still
    /// hashes the header record.
    /// </summary>
    private static string RowChecksum(IReadOnlyList<string> columns, IReadOnlyList<string[]> rows)
    {
        var builder = new StringBuilder();
        builder.Append(string.Join('\u001F', columns)).Append('\u001E');
        foreach (var row in rows) builder.Append(string.Join('\u001F', row)).Append('\u001E');
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Applies a job template to the chosen job. When the template file's path
    /// is given, its training set is restored as well, and the template's origin
    /// is recorded. Notes about the template's learner version are merged into
    /// the result.
    /// </summary>
    public JobTemplateApplyResult ApplyJobTemplate(
        string jobId,
        JobTemplateFile template,
        string? templatePath = null,
        IReadOnlyList<string>? readerPacks = null)
    {
        // The core apply step returns the sample result together with the mapping from template
        // layout ids to this store's layout ids, which the training-set restore needs.
        var sample = ApplyJobTemplateCore(jobId, template, templatePath, readerPacks,
            out var layoutIds);
        var learnerContract = LearnerContract.Of(template.LearnerVersion);
        // A template at the current learner contract adds no note. A newer one adds a NewerSetup
        // note and an older one adds an Older note.
        var learnerNotes = learnerContract >= LearnerContract.Current
            ? learnerContract == LearnerContract.Current
                ? (IReadOnlyList<string>)Array.Empty<string>()
                : new[] { LearnerContract.NewerSetup(learnerContract) }
            : new[] { LearnerContract.Older(learnerContract) };
        // A training set can only be restored when the template file's path is known.
        var trainingSet = templatePath == null
            ? null
            : RestoreTrainingSet(jobId, templatePath, layoutIds, learnerContract);
        RecordTemplateOrigin(jobId, template.Origin, templatePath, trainingSet);
        // Without a training set, the learner note, if any, is simply appended to the sample's
        // notes.
        if (trainingSet == null) return sample with
        {
            Notes = sample.Notes.Concat(learnerNotes).ToArray(),
            TemplateOrigin = template.Origin
        };
        // Once a training set is restored, the NoDocumentsCopied note is dropped and the training
        // set's notes are added. The learner note is appended only for current or older templates,
        // and only if the training set did not already report it, so a newer-setup note is left
        // out in this case.
        var notes = sample.Notes.Where(note => note != NoDocumentsCopied)
            .Concat(trainingSet.Notes);
        if (learnerContract <= LearnerContract.Current)
            notes = notes.Concat(learnerNotes.Where(note => !trainingSet.Notes.Contains(note)));
        var combined = notes.ToList();
        return sample with { Notes = combined, TrainingSet = trainingSet, TemplateOrigin = template.Origin };
    }
}
