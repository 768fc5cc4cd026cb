/*
 * Measures how well each automatic export route did on a job's person-confirmed answers and stores
 * the results as authorization receipts in SQLite. RefreshExportRouteAuthorizations first runs the
 * type, boundary and layout replays. It then reads verified field observations and confirmed
 * single-page line-item examples under one guard, deletes the job's old receipts, and saves a
 * fresh receipt for each route through SaveExportRouteAuthorization, which enforces the counting
 * rules. Field routes compare predicted and corrected values with SameExportAnswer, while
 * line-item layout routes are scored by leave-one-out learning. ReadExportTruthRevision builds a
 * text fingerprint from counts and latest timestamps of the job's verified, correction and tuning
 * data.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Joins the job's schema_version and updated_at with a row count and latest timestamp from
    /// each listed table, separated by '|'. Adding or removing a counted row, or a newer timestamp,
    /// changes the string. The transaction parameter lets the query run inside a caller's
    /// transaction.
    /// </summary>
    private static string ReadExportTruthRevision(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Each COUNT subquery always yields a row, so only the first segment needs its 'missing'
        // fallback. For example, three verified boundary rows whose latest verified_at is T give
        // "3:T", and none gives "0:" because COALESCE turns the null MAX into an empty string. The
        // data_tables slot also sums generation, so a re-upload that raises a generation changes
        // the string even when count and timestamp stay the same.
        command.CommandText = """
        SELECT
            COALESCE((SELECT schema_version || ':' || updated_at FROM jobs WHERE job_id = $jobId), 'missing') || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(verified_at), '') FROM boundary_observations
                WHERE job_id = $jobId AND verified_at IS NOT NULL) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(verified_at), '') FROM document_type_observations
                WHERE job_id = $jobId AND verified_at IS NOT NULL) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(verified_at), '') FROM field_value_observations
                WHERE job_id = $jobId AND verified_at IS NOT NULL) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(occurred_at), '') FROM correction_events
                WHERE job_id = $jobId AND kind IN ('line-items-verified','line-item-correction','line-item-added','line-item-deleted')) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(answered_at), '') FROM layout_type_answers
                WHERE job_id = $jobId) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(adopted_at), '') FROM job_boundary_tuning
                WHERE job_id = $jobId) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(adopted_at), '') FROM job_layout_tuning
                WHERE job_id = $jobId) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(adopted_at), '') FROM job_type_tuning
                WHERE job_id = $jobId) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(updated_at), '') FROM lookup_rules
                WHERE job_id = $jobId) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(uploaded_at), '') || ':' || COALESCE(SUM(generation), 0)
                FROM data_tables WHERE job_id = $jobId) || '|' ||
            (SELECT COUNT(*) || ':' || COALESCE(MAX(built_at), '') FROM layout_index_cache
                WHERE job_id = $jobId);
        """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The two fixed tags always lead the result, and a null or non-text scalar becomes
        // "missing" after them.
        return "typed-field-answer-v1|table-prediction-v2|" +
            (command.ExecuteScalar() as string ?? "missing");
    }

    /// <summary>
    /// Validates the receipt, then upserts it keyed by job, area, route and scope, replacing every
    /// measured column on conflict. It returns the same object it was given, which lets callers add
    /// the saved receipt straight to their list.
    /// </summary>
    public ExportRouteAuthorization SaveExportRouteAuthorization(ExportRouteAuthorization value)
    {
        // An authorized receipt needs positive judged and reach, zero wrong, right equal to
        // judged, and non-blank evidence. For example, judged 8, right 8, wrong 0 and reach 10
        // passes, but right 7 with wrong 0 fails because one judged answer is unaccounted for.
        if (value.Authorized &&
            (value.Judged <= 0 || value.Reach <= 0 || value.Wrong != 0 ||
             value.Right != value.Judged ||
             string.IsNullOrWhiteSpace(value.Evidence)))
        {
            throw new InvalidDataException(
                "A route receipt is marked authorized only with measured reach, every judged answer right, zero wrong answers, and an evidence reference.");
        }
        // Applies to every receipt, authorized or not. Judged 10, right 6, wrong 3 is allowed and
        // leaves one answer undecided, but right 6 with wrong 5 is rejected because 11 exceeds 10.
        if (value.Judged < 0 || value.Right < 0 || value.Wrong < 0 ||
            value.Reach < 0 || value.Right + value.Wrong > value.Judged)
        {
            throw new InvalidDataException("The route measurement counts are invalid.");
        }

        // The document-kind check and the upsert both run while the guard from Enter is held.
        using var guard = Enter(nameof(SaveExportRouteAuthorization));
        // Document-type receipts have one extra rule: authorization needs confirmed examples from
        // at least two document kinds. The check runs with no transaction.
        if (value.Authorized &&
            value.Area.Equals("document-type", StringComparison.Ordinal) &&
            !HasConfirmedDocumentKinds(_connection, null, value.JobId, 2))
        {
            throw new InvalidDataException(
                "A document-type route receipt is marked authorized only with confirmed examples from at least 2 document kinds.");
        }
        using var command = _connection.CreateCommand();
        command.CommandText = """
        INSERT INTO export_route_authorizations(
            job_id, area, route, scope_id, judged, right_count, wrong_count,
            reach, authorized, measured_at, evidence)
        VALUES($jobId, $area, $route, $scope, $judged, $right, $wrong,
               $reach, $authorized, $measured, $evidence)
        ON CONFLICT(job_id, area, route, scope_id) DO UPDATE SET
            judged = excluded.judged,
            right_count = excluded.right_count,
            wrong_count = excluded.wrong_count,
            reach = excluded.reach,
            authorized = excluded.authorized,
            measured_at = excluded.measured_at,
            evidence = excluded.evidence;
        """;
        command.Parameters.AddWithValue("$jobId", value.JobId);
        command.Parameters.AddWithValue("$area", value.Area);
        command.Parameters.AddWithValue("$route", value.Route);
        // SQLite treats NULLs in a unique key as distinct. A null scope, such as the boundary
        // receipt's, would therefore never hit the ON CONFLICT clause, so it is stored as an empty
        // string and repeated saves update the same row.
        command.Parameters.AddWithValue("$scope", value.ScopeId ?? string.Empty);
        command.Parameters.AddWithValue("$judged", value.Judged);
        command.Parameters.AddWithValue("$right", value.Right);
        command.Parameters.AddWithValue("$wrong", value.Wrong);
        command.Parameters.AddWithValue("$reach", value.Reach);
        command.Parameters.AddWithValue("$authorized", value.Authorized ? 1 : 0);
        // The round-trip "O" format keeps the offset and full precision in the stored text.
        command.Parameters.AddWithValue("$measured", value.MeasuredAt.ToString("O"));
        command.Parameters.AddWithValue("$evidence", value.Evidence);
        command.ExecuteNonQuery();
        return value;
    }

    /// <summary>
    /// Rebuilds every receipt for the job and returns them in save order. Cancellation is checked
    /// between phases up to the delete. The save loop after the delete has no cancellation check,
    /// so once the old receipts are gone the rebuild runs to the end.
    /// </summary>
    public IReadOnlyList<ExportRouteAuthorization> RefreshExportRouteAuthorizations(
        string jobId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var authorizationTimer = System.Diagnostics.Stopwatch.StartNew();
        long phaseStarted = 0;
        // Logs the time since the previous phase and the total elapsed time, then moves the phase
        // start so the next call measures only its own span.
        void Phase(string name)
        {
            long now = authorizationTimer.ElapsedMilliseconds;
            EngineLog.Write($"Export authorization phase={EngineLogTerm.Word(name)} duration_ms={now - phaseStarted} elapsed_ms={now}");
            phaseStarted = now;
        }
        Phase("type-start");
        var types = EvaluateTypeLearner(jobId);
        Phase("type-complete");
        cancellationToken.ThrowIfCancellationRequested();
        BoundaryReplayReport? boundary = null;
        LayoutReplayReport? layout = null;
        // A boundary replay that fails with InvalidDataException or InvalidOperationException
        // leaves boundary null, and then no boundary receipt is written. Any other exception
        // propagates.
        try { boundary = ReplayBoundaryRoute(jobId); } catch (Exception error) when (error is InvalidDataException or InvalidOperationException) { }
        Phase("boundary-complete");
        cancellationToken.ThrowIfCancellationRequested();
        // On the same two exception types layout stays null, so no document type gets a layout
        // receipt in this refresh.
        try { layout = ReplayLayoutRoute(jobId, cancellationToken: cancellationToken); } catch (Exception error) when (error is InvalidDataException or InvalidOperationException) { }
        Phase("layout-complete");
        cancellationToken.ThrowIfCancellationRequested();
        JobDefinition job;
        int documentKinds;
        var fieldEvidence =
            new System.Collections.Generic.List<(string FieldName, string Source, string DocumentType, string Predicted, string Corrected,
                FieldReaderEvidence? Reading, System.Collections.Generic.IReadOnlyList<string>? OriginalPages)>();
        System.Collections.Generic.List<LineItemRouteExample> lineItemLayoutExamples;
        using (var guard = Enter(nameof(RefreshExportRouteAuthorizations)))
        {
            // `lineItemLayoutExamples` is read inside the same write guard as the
            // line-item reader evidence. A separate read after the field loop could
            // observe a layout verdict saved by another operation after Phase()
            // measured this point; the field rows and layout-route examples must be
            // one snapshot.
            job = ReadJob(jobId)
                ?? throw new InvalidDataException("That job no longer exists.");
            // Counted once here and reused by every document-type receipt below.
            documentKinds = CountConfirmedDocumentKinds(_connection,
                transaction: null, jobId);
            using var command = _connection.CreateCommand();
            // Keeps only verified rows that have a verified value and also satisfy the
            // PersonAnsweredField condition on alias o.
            command.CommandText = """
            SELECT o.field_name, o.features_json, o.predicted_value, o.verified_value
            FROM field_value_observations o
            WHERE o.job_id = $jobId AND o.verified_at IS NOT NULL AND o.verified_value IS NOT NULL
              AND
            """ + " " + PersonAnsweredField("o", "$jobId") + ";";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // features_json supplies source and documentType, which default to an empty string
                // when missing. It also supplies readerEvidence, taken only when it is an object,
                // and originalPages, taken only when it is an array; otherwise each is null.
                using var document = JsonDocument.Parse(reader.GetString(1));
                fieldEvidence.Add((reader.GetString(0),
                    document.RootElement.TryGetProperty("source", out var source) ? source.GetString() ?? "" : "",
                    document.RootElement.TryGetProperty("documentType", out var type) ? type.GetString() ?? "" : "",
                    reader.GetString(2), reader.GetString(3),
                    document.RootElement.TryGetProperty("readerEvidence", out var reading) && reading.ValueKind == JsonValueKind.Object
                        ? JsonSerializer.Deserialize<FieldReaderEvidence>(reading.GetRawText(), _json) : null,
                    document.RootElement.TryGetProperty("originalPages", out var pages) && pages.ValueKind == JsonValueKind.Array
                        ? JsonSerializer.Deserialize<string[]>(pages.GetRawText(), _json) : null));
            }
            lineItemLayoutExamples = ReadConfirmedLineItemRouteExamples(jobId, job);
        }
        Phase("field-table-evidence-read");

        // Table judgments are read after the snapshot guard is released and before the delete.
        var tableJudgments = ReadTablePredictionJudgments(jobId);
        cancellationToken.ThrowIfCancellationRequested();

        using (var guard = Enter(nameof(RefreshExportRouteAuthorizations)))
        {
            // Deleting all of the job's receipts first means a route that no longer has evidence
            // loses its receipt instead of keeping a stale one.
            using var delete = _connection.CreateCommand();
            delete.CommandText = "DELETE FROM export_route_authorizations WHERE job_id = $jobId;";
            delete.Parameters.AddWithValue("$jobId", jobId);
            delete.ExecuteNonQuery();
        }

        var receipts = new System.Collections.Generic.List<ExportRouteAuthorization>();
        // Archived document types get no receipts.
        foreach (var type in job.DocumentTypes.Where(item => item.Status != "archived"))
        {
            // Learner accuracy is matched to the type by name, ignoring case. With no match every
            // count is zero and the receipt stays unauthorized.
            var accuracy = types.FirstOrDefault(item => item.Type.Equals(type.Name, StringComparison.OrdinalIgnoreCase));
            int typeJudged = accuracy?.Claimed ?? 0;
            int typeRight = accuracy?.Right ?? 0;
            // Wrong is derived as claimed minus right, clamped at zero. For example, claimed 9 and
            // right 9 gives wrong 0, which is authorized when at least two document kinds are
            // confirmed. Claimed 9 and right 8 gives wrong 1, which is not authorized.
            int typeWrong = Math.Max(0, typeJudged - typeRight);
            receipts.Add(SaveExportRouteAuthorization(new ExportRouteAuthorization(jobId,
                "document-type", "confirmed-examples", type.Id,
                typeJudged, typeRight, typeWrong, accuracy?.Answered ?? 0,
                documentKinds >= 2 && typeJudged >= 8 && typeWrong == 0 && typeRight == typeJudged,
                DateTimeOffset.UtcNow,
                $"type-leave-one-out:{type.Name}:{typeJudged}-claims")));
            // The layout replay kind is matched to the type by name, ignoring case.
            var layoutKind = layout?.Kinds.FirstOrDefault(item => item.Kind.Equals(type.Name, StringComparison.OrdinalIgnoreCase));
            if (layoutKind is not null)
            {
                // Judged counts only answered replays, so declined examples are left out of it and
                // reported in the evidence text.
                int layoutJudged = layoutKind.Right + layoutKind.Wrong;
                receipts.Add(SaveExportRouteAuthorization(new ExportRouteAuthorization(jobId,
                    "document-type", "layout", type.Id,
                    layoutJudged, layoutKind.Right, layoutKind.Wrong, layoutKind.Labels,
                    documentKinds >= 2 && layoutJudged >= 8 && layoutKind.Wrong == 0 && layoutKind.Right == layoutJudged,
                    DateTimeOffset.UtcNow,
                    $"layout-leave-one-out:{type.Name}:{layoutKind.Labels}-labels:{layoutKind.Declined}-declined")));
            }
            // Line-item fields are skipped here and measured by the layout-table routes instead.
            foreach (var field in type.Fields.Where(item => !item.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
            {
                var answers = fieldEvidence
                    .Where(row => row.FieldName.Equals(field.Name, StringComparison.OrdinalIgnoreCase) &&
                                  row.DocumentType.Equals(type.Name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Rows with a blank prediction are dropped. Semantic sources that carry reader
                // evidence are grouped by the route FieldReaderProvenance derives, and all other
                // rows by the mapping from their stored source.
                foreach (var group in answers.Where(row => !string.IsNullOrWhiteSpace(row.Predicted))
                    .GroupBy(row => row.Reading is not null && FieldReaderProvenance.IsSemantic(row.Source)
                        ? FieldReaderProvenance.Route(row.Reading, row.Predicted)
                        : RouteForStoredFieldSource(row.Source)))
                {
                    var observations = group.ToList();
                    // A stored source mapped to plain "semantic-reader" has no colon, so it takes
                    // the counting branch below.
                    if (group.Key.StartsWith("semantic-reader:", StringComparison.Ordinal))
                        receipts.Add(SaveExportRouteAuthorization(MeasureFieldReaderRoute(jobId, field.Id, group.Key,
                            observations.Select(row => new FieldReaderJudgment(row.OriginalPages ?? Array.Empty<string>(),
                                SameExportAnswer(row.Predicted, row.Corrected, field.Kind))).ToArray(), DateTimeOffset.UtcNow)));
                    else
                    {
                        int right = observations.Count(row => SameExportAnswer(row.Predicted, row.Corrected, field.Kind));
                        int wrong = observations.Count - right;
                        // Reach is every verified answer for this field and type, including rows
                        // with blank predictions. Authorization needs at least 8 grouped
                        // predictions and no wrong one: 8 matching predictions pass, 7 do not.
                        receipts.Add(SaveExportRouteAuthorization(new ExportRouteAuthorization(jobId,
                            "field", group.Key, field.Id, observations.Count, right, wrong,
                            answers.Count,
                            observations.Count >= 8 && wrong == 0,
                            DateTimeOffset.UtcNow,
                            $"field-pre-operator-reading:{type.Name}:{field.Name}:{observations.Count}-answers")));
                    }
                }
            }
        }
        // The boundary receipt has no scope. It is authorized only with at least 4 held-out
        // starts, at least 4 continuations and no wrong answer.
        var boundaryValidation = boundary?.Validation;
        if (boundaryValidation is not null)
            receipts.Add(SaveExportRouteAuthorization(new ExportRouteAuthorization(jobId, "boundary", "boundary-analysis", null,
                boundaryValidation.Labels, boundaryValidation.Right, boundaryValidation.Wrong, boundary!.Labels,
                boundaryValidation.Starts >= 4 &&
                boundaryValidation.Continuations >= 4 && boundaryValidation.Wrong == 0,
                DateTimeOffset.UtcNow, $"boundary-held-out-validation:{boundaryValidation.Labels}-labels:{boundary.Skipped}-skipped")));
        // Line-item layout and table receipts are saved after the per-type loop and go through the
        // same validation.
        foreach (var receipt in MeasureLineItemLayoutRoutes(jobId, lineItemLayoutExamples, DateTimeOffset.UtcNow))
            receipts.Add(SaveExportRouteAuthorization(receipt));
        foreach (var receipt in MeasureTablePredictionRoutes(jobId, tableJudgments, DateTimeOffset.UtcNow))
            receipts.Add(SaveExportRouteAuthorization(receipt));
        Phase("remaining-proofs-and-publication");
        return receipts;
    }

    /// <summary>
    /// Builds one example per confirmed single-page document that has a recognised layout and a
    /// type with a line-item field. Each example pairs that page's spatial text with the confirmed
    /// rows.
    /// </summary>
    private List<LineItemRouteExample> ReadConfirmedLineItemRouteExamples(string jobId, JobDefinition job)
    {
        // Only confirmed document-level table verdicts prove a whole-page answer.
        // A single verified cell is one cell, not proof that every exported line in
        // the document is complete; those counts remain in the normal field proof.
        var rowsByDocument = ConfirmedTableRowsByDocument(jobId);
        // With no confirmed table rows the batch documents are never read.
        if (rowsByDocument.Count == 0) return new List<LineItemRouteExample>();

        var examples = new List<LineItemRouteExample>();
        // Only the first stored copy of each document id is used.
        var seenDocuments = new HashSet<string>(StringComparer.Ordinal);
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT document_json FROM batch_documents WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            DocumentResult? document;
            try { document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json); }
            catch (JsonException) { continue; }
            // Skips unparseable JSON, repeated ids, documents without confirmed rows, multi-page
            // documents, rows placed on another page, and documents with no recognised layout.
            if (document is null || !seenDocuments.Add(document.Id) ||
                !rowsByDocument.TryGetValue(document.Id, out var rows) ||
                document.Pages.Count != 1 ||
                rows.Any(row => row.PageNumber != document.Pages[0].Number) ||
                string.IsNullOrWhiteSpace(document.RecognisedLayoutId)) continue;
            // Uses the type's first line-item field. A document whose type cannot be resolved, or
            // whose type lacks such a field, is skipped.
            var type = TypeOf(job, document);
            var field = type?.Fields.FirstOrDefault(candidate =>
                candidate.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase));
            if (type is null || field is null) continue;
            examples.Add(new LineItemRouteExample(type.Id, field.Id,
                document.RecognisedLayoutId, DocumentPipeline.BuildSpatialText(document.Pages[0]),
                [.. rows.Select(row => new LayoutTableMapper.MappedRow(
                    row.Description, row.Quantity, row.UnitPrice, row.Amount))]));
        }
        return examples;
    }

    /// <summary>
    /// Groups examples by document type, field and layout, and scores each group by holding out one
    /// document at a time.
    /// </summary>
    internal static IReadOnlyList<ExportRouteAuthorization> MeasureLineItemLayoutRoutes(
        string jobId,
        IReadOnlyList<LineItemRouteExample> examples,
        DateTimeOffset measuredAt)
    {
        var receipts = new List<ExportRouteAuthorization>();
        foreach (var group in examples.GroupBy(example => (example.DocumentTypeId, example.FieldId, example.LayoutId)))
        {
            var set = group.ToList();
            int judged = 0, right = 0, wrong = 0;
            // One whole confirmed document is one unit. A document may legitimately
            // contain several numbered lines and must not be divided before learning,
            // which would make held-out agreement meaningless.
            for (int heldOut = 0; heldOut < set.Count; heldOut++)
            {
                // Learns from at most the first 8 other examples in their stored order. For
                // example, in a group of 10 with index 3 held out, the map learns from indexes 0,
                // 1, 2, 4, 5, 6, 7 and 8.
                var map = LayoutTableMapper.Learn(group.Key.LayoutId,
                    set.Where((_, index) => index != heldOut).Take(8)
                        .Select(example => (example.SpatialText, example.Rows)).ToList());
                // When Learn or Extract returns null the example counts as declined: it is not
                // judged, right or wrong.
                if (map is null) continue;
                var answer = LayoutTableMapper.Extract(map, set[heldOut].SpatialText);
                if (answer is null) continue;
                judged++;
                if (LayoutTableMapper.RowsAgree(answer, set[heldOut].Rows)) right++; else wrong++;
            }
            // Reach is the group size and the declined count is the group size minus judged.
            // Authorization needs at least 8 judged, so a group needs at least 8 examples.
            receipts.Add(new ExportRouteAuthorization(jobId, "line-items", "layout-table:" + group.Key.LayoutId,
                group.Key.FieldId, judged, right, wrong, set.Count,
                judged >= 8 && wrong == 0 && right == judged, measuredAt,
                $"line-item-layout-leave-one-out:{group.Key.DocumentTypeId}:{group.Key.LayoutId}:{set.Count}-labels:{set.Count - judged}-declined"));
        }
        return receipts;
    }

    /// <summary>
    /// Checks trimmed, case-insensitive equality first. Only date and numeric kinds then get a
    /// value-level comparison; any other kind that differs in text is a mismatch.
    /// </summary>
    internal static bool SameExportAnswer(string left, string right, string kind)
    {
        if (left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
        string normalized = kind.Trim().ToLowerInvariant();
        if (normalized is not ("date" or "integer" or "number" or "decimal" or "currency" or "percentage")) return false;
        // Currency symbols are collected from both sides. If both sides carry symbols and they
        // differ, the values never match: "$10" and "€10" fail, while "$10" and "10" go on to
        // interpretation.
        string leftCurrency = new(left.Where(c =>
            char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.CurrencySymbol).ToArray());
        string rightCurrency = new(right.Where(c =>
            char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.CurrencySymbol).ToArray());
        if (leftCurrency.Length > 0 && rightCurrency.Length > 0 && leftCurrency != rightCurrency) return false;
        // Both values must interpret as valid with a canonical value, or the answer counts as
        // different.
        var leftValue = FieldValueInterpreter.Interpret(normalized, left);
        var rightValue = FieldValueInterpreter.Interpret(normalized, right);
        if (leftValue.Status != "valid" || rightValue.Status != "valid" ||
            leftValue.CanonicalValue is null || rightValue.CanonicalValue is null) return false;
        // Dates retain their meaning in ISO form; numeric values compare by value.
        if (normalized == "date") return leftValue.CanonicalValue == rightValue.CanonicalValue;
        // Numeric canonical values are compared as invariant-culture decimals, so canonical forms
        // "10.50" and "10.5" match.
        return decimal.TryParse(leftValue.CanonicalValue, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var leftNumber) &&
            decimal.TryParse(rightValue.CanonicalValue, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var rightNumber) &&
            leftNumber == rightNumber;
    }

    /// <summary>
    /// "case learner" must match exactly, while the other prefixes ignore case. Any other source,
    /// including an empty one, falls back to "semantic-reader".
    /// </summary>
    private static string RouteForStoredFieldSource(string source)
    {
        if (source.Equals("case learner", StringComparison.Ordinal)) return "case-learner";
        if (source.StartsWith("barcode", StringComparison.OrdinalIgnoreCase)) return "barcode";
        if (source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)) return "lookup";
        if (source.StartsWith("layout", StringComparison.OrdinalIgnoreCase)) return "layout";
        return "semantic-reader";
    }
}
