/*
 * Turns learning bases into canonical JSON text, checks a guidance instruction result and records
 * it once against its reservation, and exports a job as a template file. The JSON builders sort
 * collections with ordinal comparison, so equal inputs give identical text. Completion runs in a
 * fixed order: confirm the table target, round-trip the result through JSON, apply the consistency
 * and independence rules, and only then take the writer guard. Inside one SQLite transaction it
 * matches the reservation, checks table coverage and final sources, and fills result_json. Export
 * waits on the learning route, builds the template under the guard, and marks it stale when that
 * wait hit its bound.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Observations whose example list is empty are dropped, and the remaining keys, sources,
    /// originals and item groups are sorted ordinally, so the same basis always yields the same
    /// text regardless of dictionary or set order.
    /// </summary>
    private string DescribeDedicatedBasis(
        DedicatedTeachingBase basis) =>
        JsonSerializer.Serialize(new
        {
            observations = basis.Observations
            .Where(pair => pair.Value.Count > 0)
            .OrderBy(pair => ObservationKey(pair.Key), StringComparer.Ordinal)
                .Select(pair => new
                {
                    key = ObservationKey(pair.Key),
                    examples = pair.Value,
                }),
            sources = basis.SourceIds.Order(StringComparer.Ordinal),
            originals = basis.Originals
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new { id = pair.Key, pages = pair.Value.SourcePages }),
            known = CanonicalItems(basis.Known),
            spent = CanonicalItems(basis.Spent),
            pages = CanonicalItems(basis.UsedPages),
        }, _json);

    /// <summary>One text per observation key: candidate and location joined by a unit separator.</summary>
    private static string ObservationKey((string CandidateId, string Location) key) =>
        key.CandidateId + "\u001F" + key.Location;

    /// <summary>Document and layout keys in ordinal order, each with its items sorted.</summary>
    private static IEnumerable<object> CanonicalItems(
        IReadOnlyDictionary<(string DocumentId, string LayoutId), HashSet<string>> items) =>
        items.OrderBy(pair => pair.Key.DocumentId, StringComparer.Ordinal)
            .ThenBy(pair => pair.Key.LayoutId, StringComparer.Ordinal)
            .Select(pair => new
            {
                document = pair.Key.DocumentId,
                layout = pair.Key.LayoutId,
                items = pair.Value.Order(StringComparer.Ordinal),
            });

    /// <summary>
    /// Sources and duplicates are sorted, but cohorts keep the basis's order and rows follow the
    /// order of the given types, each with its used pages sorted ordinally.
    /// </summary>
    private string DescribeTableReadiness(
        TableReadiness basis,
        IReadOnlyList<JobDocumentTypeDefinition> types) =>
        JsonSerializer.Serialize(new
        {
            sources = basis.Sources
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new { id = pair.Key, shape = pair.Value }),
            duplicates = basis.Duplicates.Order(StringComparer.Ordinal),
            cohorts = basis.Cohorts.Select(cohort => new
            {
                layout = cohort.Layout.Id,
                type = cohort.Type.Name,
                documents = cohort.Documents,
                hold = cohort.HoldReason,
            }),
            rows = types.Select(type => new
            {
                type = type.Name,
                pages = basis.UsedPages(type.Name).Order(StringComparer.Ordinal),
            }),
        }, _json);

    /// <summary>
    /// Uses fresh Web-default options instead of _json, so property names follow that preset; rows
    /// keep the dictionary's order while held document ids are sorted.
    /// </summary>
    internal static string DescribeTableTruth(
        ConfirmedTableTruthReplay truth) => JsonSerializer.Serialize(new
        {
            rows = truth.RowsByDocument
                .Select(pair => new { documentId = pair.Key, rows = pair.Value }),
            held = truth.HeldDocumentIds.Order(StringComparer.Ordinal),
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    /// <summary>
    /// Scalar entry point: no completion callback and no table type, so the field rule and the
    /// scalar restrictions apply.
    /// </summary>
    internal bool CompleteInstructionValidation(
        string sessionId,
        string jobId,
        string fieldId,
        string evidenceKey,
        ProductionInstructionResult result,
        CancellationToken token = default) =>
        CompleteInstructionValidationCore(
            sessionId, jobId, fieldId, evidenceKey, result, null, token);

    private bool CompleteInstructionValidationCore(
        string sessionId,
        string jobId,
        string fieldId,
        string evidenceKey,
        ProductionInstructionResult result,
        Action<SqliteTransaction>? onCompleted,
        CancellationToken token,
        string? tableTypeId = null)
    {
        // A non-null table type id switches every later check to the table rules, including
        // PriorityImprovement at the end of this method.
        var tableTarget = tableTypeId is not null;
        if (tableTarget)
        {
            // This guard lives only for this block, so it is released before validation and before
            // the writer guard is taken below.
            using var guard = Enter();
            var target = ReadJob(jobId)?.DocumentTypes
            .SingleOrDefault(type => type.Id == tableTypeId)?
            .Fields.SingleOrDefault(item => item.Id == fieldId)?.Kind;
            // A missing job, type or field gives null here and fails the same way as a field of
            // another kind.
            if (target != "line-items")
            {
                throw new InvalidDataException(
                    "The table instruction target is no longer configured.");
            }
        }

        // The checks below run on the deserialized copy, and this same encoded text is what the
        // update stores, so what was checked is what is written.
        var encoded = JsonSerializer.Serialize(result, _json);
        result = JsonSerializer.Deserialize<ProductionInstructionResult>(encoded, _json)
            ?? throw new InvalidDataException("Guidance results are unavailable.");
        // A scalar result may carry no table plan, neither as the winner nor on any trial.
        if (!tableTarget && (result.WinnerPlan is not null
            || result.Search.Any(trial => trial.TableReadingPlan is not null)))
        {
            throw new InvalidDataException(
                "A scalar result cannot adopt a table strategy.");
        }
        // Every plan's own Validate runs before the outcome rules are checked.
        result.WinnerPlan?.Validate();
        foreach (var trial in result.Search)
        {
            trial.TableReadingPlan?.Validate();
        }
        BarcodeReplayMeasurement? final = null;
        // Final is assigned only when a winner exists, because of short-circuiting; once the check
        // below passes, the later final! uses cannot see null.
        var adopted = result.Winner is not null
            && (final = result.Validation) is not null;
        // A result is accepted only when a winner and a final measurement exist, there
        // are 1 to 6 distinct candidates that each improved during search, and the outcome agrees
        // with the final measurement. "collateral-held" is only valid for a table target whose
        // final measurement improves and that reports at least one scalar regression or new
        // finding; "validated" must report none.
        if (!adopted
            || result.Outcome is not ("validated" or "validation-held" or "collateral-held")
            || result.Search.Count == 0 || result.Search.Count > 6
            || result.Search.Any(candidate => !PriorityImprovement(candidate.Measurement))
            || result.Search.Select(candidate => (
                    candidate.Instruction, candidate.TableReadingPlan)).Distinct().Count()
                != result.Search.Count
            || result.Outcome == "collateral-held" && (!tableTarget
                || !PriorityImprovement(final!)
                || result.ScalarCollateral is null
                || !result.ScalarCollateral.Any(score =>
                    score.RegressedFields > 0 || score.NewFindings > 0))
            || result.Outcome != "collateral-held"
                && (result.Outcome == "validated") != PriorityImprovement(final!)
            || result.Outcome == "validated"
                && result.ScalarCollateral?.Any(score =>
                    score.RegressedFields > 0 || score.NewFindings > 0) == true)
        {
            throw new InvalidDataException(
                "The guidance result is incomplete or inconsistent.");
        }

        // The distinctness rule above makes each (instruction, plan) pair unique, so
        // SingleOrDefault finds at most one match and cannot throw for duplicates; null means no
        // answering candidate matched.
        var winner = result.Search.SingleOrDefault(candidate => candidate.Answer
            && candidate.Instruction == result.Winner
            && candidate.TableReadingPlan == result.WinnerPlan
            && PriorityImprovement(candidate.Measurement));
        if (winner is null || winner.TableReadingPlan != result.WinnerPlan
            || !PriorityImprovement(winner.Measurement))
        {
            throw new InvalidDataException(
                "The final guidance result has no successful frozen search winner.");
        }
        // Field ids answered by the winner's measurement count as measured; search answers are
        // kept as (document, field) pairs for the barcode check below.
        var searched = DocumentKeys(winner.Measurement);
        var searchAnswers = winner.Measurement.Answers
            .Select(answer => (answer.DocumentId, answer.FieldId)).ToHashSet();
        var finalDocuments = DocumentKeys(final!);
        var measuredFields = winner.Measurement.Answers
            .Select(answer => answer.FieldId)
            .ToHashSet(StringComparer.Ordinal);
        // Search and final documents must be disjoint, and there must be at least 4 final
        // documents. Reader calls must equal searched × (trials + 1) + final × 2; for example, 3
        // searched documents, 2 trials and 4 final documents give 3 × 3 + 4 × 2 = 17. No trial may
        // take a measured field as input, and every newly corrected field must be measured.
        if (searched.Overlaps(finalDocuments) || finalDocuments.Count < 4
            || result.ReaderCalls != searched.Count * (result.Search.Count + 1)
            + finalDocuments.Count * 2
            || result.Search.Any(candidate =>
                candidate.InputFieldIds.Any(measuredFields.Contains))
            || result.Search.Any(candidate => !candidate.NewlyCorrectedFieldIds
                .All(measuredFields.Contains))
            || !tableTarget
            && finalDocuments.Any(document => final!.Answers.Any(answer =>
                answer.DocumentId == document
                && answer.FieldId is JobFieldCatalog.LineItemArithmeticFieldId
                    or JobFieldCatalog.ArithmeticCoverageFieldId
                    or JobFieldCatalog.AnswerValidityFieldId)))
        {
            throw new InvalidDataException(
                "The guidance result does not represent independent paired readings.");
        }

        // A validated outcome is refused if the barcode validation field appears for any searched
        // document in the winner's answers or in any final answer.
        if (result.Outcome == "validated" && (searched.Any(document =>
            searchAnswers.Contains((document, JobFieldCatalog.BarcodeValidationFieldId)))
            || finalDocuments.Any(document => final!.Answers.Any(answer =>
                answer.DocumentId == document
                && answer.FieldId == JobFieldCatalog.BarcodeValidationFieldId))))
        {
            throw new InvalidDataException(
                "A winning guidance must preserve complete field coverage in every final document.");
        }

        // Cancellation is checked before the writer guard, then again before the update and before
        // the commit, so a cancelled call never commits.
        token.ThrowIfCancellationRequested();
        using var writer = Enter();
        using var transaction = _connection.BeginTransaction();
        // Ownership is checked inside the same transaction as the reservation read and the update.
        RequireLearningExperimentOwner(sessionId, jobId, transaction);
        // Compared as exact text with the stored candidate_json, so it has to serialize exactly as
        // it did when the reservation was made.
        var candidateJson = JsonSerializer.Serialize(new
        {
            type = "field-instruction",
            identity = ProductionInstructionExperiment.CandidateIdentity(
                result.Winner, result.WinnerPlan),
        }, _json);
        string reservationId;
        using (var find = _connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText =
                """
                SELECT reservation_id,candidate_json,result_json FROM learning_barcode_reservations
                WHERE session_id=$session AND job_id=$job AND field_id=$field
                  AND evidence_key=$key;
                """;
            find.Parameters.AddWithValue("$session", sessionId);
            find.Parameters.AddWithValue("$job", jobId);
            find.Parameters.AddWithValue("$field", fieldId);
            find.Parameters.AddWithValue("$key", evidenceKey);
            using var reader = find.ExecuteReader();
            // A missing reservation or a different candidate throws; the transaction is disposed
            // without a commit, so nothing is written.
            if (!reader.Read() || reader.GetString(1) != candidateJson)
            {
                throw new InvalidDataException(
                    "The guidance result does not match its reserved candidate.");
            }
            // An existing result means the reservation is already completed, so the call returns
            // false and leaves the stored result unchanged.
            if (!reader.IsDBNull(2))
            {
                return false;
            }
            reservationId = reader.GetString(0);
        }
        // Coverage is checked over every trial's measurement and over the final one.
        RequireReservedTableCoverage(transaction, reservationId, result.Search
            .Select(item => item.Measurement).Append(final!));
        var sources = new HashSet<string>(StringComparer.Ordinal);
        using (var find = _connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText =
                "SELECT document_id FROM learning_barcode_final_sources "
                + "WHERE reservation_id=$id;";
            find.Parameters.AddWithValue("$id", reservationId);
            using var reader = find.ExecuteReader();
            while (reader.Read())
            {
                sources.Add(reader.GetString(0));
            }
        }
        // Final documents must equal the reserved final sources as a set, so a missing or extra
        // document rejects the result.
        if (!sources.SetEquals(finalDocuments))
        {
            throw new InvalidDataException(
                "The guidance result must cover exactly its reserved final documents.");
        }

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // The IS NULL condition means only a reservation that still has no result is updated, and
        // the update then affects exactly one row.
        command.CommandText =
            """
            UPDATE learning_barcode_reservations SET result_json=$result,
                completed_at=$at
            WHERE reservation_id=$id AND result_json IS NULL;
            """;
        command.Parameters.AddWithValue("$result", encoded);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$id", reservationId);
        token.ThrowIfCancellationRequested();
        // The callback runs only when this call wrote the result, and it shares the transaction,
        // so its writes commit or roll back together with the result.
        var completed = command.ExecuteNonQuery() == 1;
        if (completed)
        {
            onCompleted?.Invoke(transaction);
        }
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        return completed;

        // A measurement improves when it passes the experiment's own rule for its target: the
        // table rule for a table, the field rule otherwise.
        bool PriorityImprovement(BarcodeReplayMeasurement measured) => tableTarget
            ? ProductionInstructionExperiment.PassesTable(measured)
            : BarcodeFieldExperiment.Passes(measured, fieldId);

        // The documents a measurement read: those with an answer and those with a scored table.
        HashSet<string> DocumentKeys(BarcodeReplayMeasurement measured) =>
            measured.Answers.Select(answer => answer.DocumentId)
                .Concat(measured.Tables?.Select(table => table.Cells.DocumentId) ?? [])
                .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Blank job ids are refused before any waiting. The export always runs after the route wait,
    /// whether or not that wait reached its bound.
    /// </summary>
    public (JobTemplateFile Template, JobTemplates.ExportNotes Notes) ExportJobTemplate(
        string jobId, string appVersion)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new InvalidDataException("A job identity is required.");
        }

        var (waited, bound) = AwaitCaseRouteForExport(jobId);
        var (template, notes) = ExportJobTemplateNow(jobId, appVersion);
        if (!waited)
        {
            return (template, notes);
        }

        // The bound was reached with learning still in flight: the route that
        // existed is exported, and the file says so plainly.
        var carried = template.Learned?.CaseRoute is null
            ? "no route" : "the route trained on its earlier answers";
        // The notes are copied with the stale flag set and one warning appended. The bound is
        // rounded up to whole seconds, so 2.1 s reads as 3 s.
        return (template, notes with
        {
            CaseRouteStale = true,
            Warnings = [.. notes.Warnings,
                $"The Learning Engine route had not finished learning from this job's "
                + $"newest answers after {(int)Math.Ceiling(bound.TotalSeconds)} s, "
                + $"so this setup carries {carried}. Export again once learning finishes."],
        });
    }

    /// <summary>
    /// All reads run under one guard, so tables, lookup rules and learned data come from the same
    /// state of the store.
    /// </summary>
    private (JobTemplateFile Template, JobTemplates.ExportNotes Notes) ExportJobTemplateNow(
        string jobId, string appVersion)
    {
        using var guard = Enter();
        var job = ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
        // Each data table's rows are read using that table's own column count.
        var dataTables = ListDataTables(jobId).Tables.Select(table =>
            new JobTemplateDataTable(
                table.Id, table.Name, table.SourceFileName, table.ColumnNames,
                ReadAllDataTableRows(table.Id, table.ColumnNames.Count))).ToList();
        // A rule with null Returns exports an empty list of returns.
        var lookupRules = ListLookupRules(jobId).Select(rule =>
            new JobTemplateLookupRule(
                rule.Id, rule.Name, rule.DataTableId, rule.FindColumn,
                (rule.Returns ?? []).Select(entry => new JobTemplateLookupReturn(
                    entry.Column, entry.FieldName, entry.FieldId)).ToList(),
                TemplateLadder(rule.MatchLadder))).ToList();
        var core = ExportLearned(jobId, job);
        var learned = core.Learned;
        // The settings template is the base, and data tables, lookup rules and learned data
        // replace its values here.
        return (SettingsTemplate(job, appVersion) with
        {
            DataTables = dataTables,
            LookupRules = lookupRules,
            Learned = learned,
        }, core.Notes);
    }

    /// <summary>
    /// Document types and their fields are ordered by Position. A null review policy stays null, a
    /// blank app version becomes "unknown", and a null date order stays null.
    /// </summary>
    internal static JobTemplateFile SettingsTemplate(JobDefinition job, string appVersion) =>
        new(
            10,
            new JobTemplateOrigin(
                job.Name, NullIfWhiteSpace(appVersion) ?? "unknown", DateTimeOffset.UtcNow,
                // Traceability, never starting data: a settings template still contains
                // no documents, corrections, or learned values.
                job.Id, EngineText.ProductName,
                JobTrainingSets.EngineCommit()),
            new JobTemplateJob(
                job.Name,
                job.Description,
                job.Accent,
                job.BootstrapMode,
                job.Status,
                job.SeparationMode,
                job.SeparationBarcodeText,
                job.ReviewPolicy is { } policy ? new JobTemplateReviewBars(
                    policy.DocumentType, policy.Fields, policy.Boundary,
                    policy.HoldForReview, policy.DocumentTypeEnabled,
                    policy.FieldsEnabled, policy.BoundaryEnabled,
                    policy.LineItemArithmeticEnabled, policy.ProcessingMode) : null,
                job.DocumentTypes
                    .OrderBy(type => type.Position)
                    .Select(type => new JobTemplateDocumentType(
                        type.Id,
                        type.Name,
                        type.SemanticId,
                        type.Description,
                        type.Status,
                        type.Position,
                        type.Fields.OrderBy(field => field.Position)
                            .Select(TemplateField)
                            .ToList()))
                    .ToList(),
                job.DateOrder?.ToString()),
            [],
            [],
            JobTemplates.Includes,
            JobTemplates.Excludes,
            null,
            LearnerContract.Current);
}
