/*
 * Lists and decides job suggestions, suggests document types, and lists operator corrections and
 * suggestion history from the store's SQLite database. A type suggestion reads up to 5000 labelled
 * examples plus the job's tuning. If the caller already holds the store's gate, both come through
 * the shared connection inside that scope; otherwise they come from a fresh read-only snapshot
 * connection. ListJobSuggestions first refreshes the candidates, then reads pending rows and rows
 * whose snooze has expired, drops kinds ruled out by the job's stance, separation mode, supported
 * formats or destination binding, and enriches the rest for display. DecideJobSuggestion records
 * not-now, snooze or never in one transaction, and ApplyJobAdjustment forwards operator
 * adjustments to the apply path.
 */
using System.Globalization;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Reads up to limit observations for the job inside the caller's transaction, so the read can
    /// share a snapshot with the tuning read. Verified type, source and time are returned only when
    /// the TeachesType expression marks the row as taught; otherwise they come back null. Rows that
    /// are taught and verified sort first, newest verification first, with batch id descending and
    /// then document id ascending as tie-breaks.
    /// </summary>
    private static IReadOnlyList<DocumentTypeExample> ReadDocumentTypeExamples(
        SqliteConnection connection, SqliteTransaction transaction, string jobId, int limit)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT batch_id, document_id, predicted_type, predicted_confidence,
                   CASE WHEN taught THEN verified_type END, CASE WHEN taught THEN verification_source END,
                   CASE WHEN taught THEN verified_at END, features_json
            FROM (SELECT *, {TeachesType("document_type_observations", "$jobId")} AS taught FROM document_type_observations WHERE job_id = $jobId)
            ORDER BY CASE WHEN verified_type IS NULL OR NOT taught THEN 1 ELSE 0 END, verified_at DESC, batch_id DESC, document_id
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The limit is held to 1..5000, so a request of 0 reads one row and a request of 10000
        // reads 5000.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
        using var reader = command.ExecuteReader();
        var examples = new List<DocumentTypeExample>();
        // Columns 4 to 6 may be null for untaught rows and map to null; verified_at is stored as
        // text and parsed with the invariant culture.
        while (reader.Read())
            examples.Add(new DocumentTypeExample(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetDouble(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                reader.GetString(7)));

        return examples;
    }

    /// <summary>
    /// Runs read against a consistent view of the database and returns its result. When the calling
    /// thread already holds _gate, the callback gets the shared connection and a null transaction
    /// instead of a snapshot.
    /// </summary>
    public T ReadSnapshot<T>(Func<SqliteConnection, SqliteTransaction, T> read)
    {
        if (Monitor.IsEntered(_gate))
        {
            // Already inside an engine API (the hint helper): join that scope rather than self-deadlock.
            using var __guard = Enter(nameof(ReadSnapshot));
            return read(_connection, null);
        }

        // Fails fast once the store's connections are disposed, before another connection is
        // opened.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
        // Dedicated per-call read connection: concurrent upload/search readers overlap. WAL
        // visibility lives in the db header and does not propagate to an already-open connection,
        // so open-read-close per call is what makes "state before or after, never partial" true.
        using var reader = new SqliteConnection(new SqliteConnectionStringBuilder(_snapshotReadConnectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        }.ConnectionString);
        reader.Open();
        // A deferred transaction takes its read snapshot at the first statement the callback runs
        // and holds it until disposal, so every query inside read sees the same state.
        using var transaction = reader.BeginTransaction(deferred: true);
        var result = read(reader, transaction);
        // The test hook runs while the transaction is still open, which lets tests interleave a
        // write before the snapshot is released.
        AfterLearningStatusSnapshotReadForTests?.Invoke();
        return result;
    }

    /// <summary>
    /// Reads one job's type examples and tuning from a single snapshot on a fresh read-only
    /// connection, so a write landing between the two reads cannot pair old examples with new
    /// tuning.
    /// </summary>
    private (IReadOnlyList<DocumentTypeExample> Examples, TypeProfileTuning Tuning) ReadTypeHintSnapshot(string jobId, int limit)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
        using var reader = new SqliteConnection(new SqliteConnectionStringBuilder(_snapshotReadConnectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        }.ConnectionString);
        reader.Open();
        // The first SELECT acquires the snapshot that both examples and tuning share.
        using var transaction = reader.BeginTransaction(deferred: true);
        var examples = ReadDocumentTypeExamples(reader, transaction, jobId, limit);
        // This test hook runs between the two reads; the tuning read still sees the snapshot taken
        // by the examples query.
        AfterTypeHintExamplesReadForTests?.Invoke(jobId);
        var tuning = ReadTypeTuning(reader, transaction, jobId);
        return (examples, tuning);
    }

    /// <summary>
    /// Finds the document in the given batch result by id, ignoring case; an unknown id gives a
    /// null target and so a null suggestion.
    /// </summary>
    public DocumentTypeSuggestion? SuggestDocumentType(string jobId, ProcessResult batch, string documentId)
    {
        var target = batch.Documents.FirstOrDefault(document =>
            document.Id.Equals(documentId, StringComparison.OrdinalIgnoreCase));
        return SuggestDocumentTypeForTarget(jobId, target);
    }

    /// <summary>
    /// Same as above, but loads the document from the stored batch through GetBatchDocument.
    /// </summary>
    public DocumentTypeSuggestion? SuggestDocumentType(string jobId, string batchId, string documentId) =>
        SuggestDocumentTypeForTarget(jobId, GetBatchDocument(jobId, batchId, documentId));

    /// <summary>
    /// Gathers up to 5000 examples and the job's tuning, then passes the target to
    /// DocumentTypeSuggestionEngine; returns null when the target is missing.
    /// </summary>
    private DocumentTypeSuggestion? SuggestDocumentTypeForTarget(string jobId, DocumentResult? target)
    {
        if (target is null)
            return null;

        IReadOnlyList<DocumentTypeExample> examples;
        TypeProfileTuning tuning;
        if (Monitor.IsEntered(_gate))
        {
            // Ingest/confirm already join one public API scope; reentering must not self-deadlock.
            using var guard = Enter(nameof(SuggestDocumentTypeForTarget));
            examples = GetDocumentTypeExamplesCore(jobId, 5000);
            tuning = TypeTuningFor(jobId);
        }
        else
        {
            // Outside the gate, both reads come from one snapshot, so they agree with each other
            // without taking the gate.
            var snapshot = ReadTypeHintSnapshot(jobId, 5000);
            examples = snapshot.Item1;
            tuning = snapshot.Item2;
        }

        return DocumentTypeSuggestionEngine.Suggest(target, examples, _json, tuning);
    }

    /// <summary>
    /// Public form that discards the doubted layout candidates.
    /// </summary>
    public IReadOnlyList<JobSuggestion> ListJobSuggestions(string jobId) =>
        ListJobSuggestions(jobId, out _);

    /// <summary>
    /// Suggestions plus the doubted layout candidates that refreshing the suggestions reported.
    /// </summary>
    internal IReadOnlyList<JobSuggestion> ListJobSuggestions(string jobId, out IReadOnlyList<DoubtedLayoutCandidate> doubtedCandidates)
    {
        // The refresh runs before this method enters its own guard scope, and the doubted
        // candidates it returns are passed out unchanged.
        doubtedCandidates = RefreshJobSuggestions(jobId);

        using var guard = Enter(nameof(ListJobSuggestions));
        var job = ReadJob(jobId);
        var stance = job?.LearningStance;
        var filePerDocument = SeparationMode.IsFilePerDocument(job?.SeparationMode);
        // Only a binding whose schema authority is exactly "destination" counts; with no binding,
        // the job is not destination-bound.
        var destinationBound = ReadJobDestinationBinding(null, jobId)?.SchemaAuthority == "destination";

        using var command = _connection.CreateCommand();
        // Document-type rows are kept only when written under naming policy 1 and when their
        // sealed name still equals the payload's proposedName. Snoozed rows return once
        // snoozed_until has passed; this compares stored text with the round-trip formatted UTC
        // time now.
        command.CommandText = """
            SELECT candidate_id, suggestion_key, kind, status, title, detail,
                   support_count, estimated_precision, created_at, updated_at, evidence_json, payload_json
            FROM learning_suggestion_candidates
            WHERE job_id = $jobId
              AND (kind <> 'document-type' OR (naming_policy_version = $namingPolicy
                   AND named_kind_seal = json_extract(payload_json, '$.proposedName')))
              AND (status = 'pending'
                   OR (status = 'snoozed' AND snoozed_until IS NOT NULL AND snoozed_until <= $now))
            ORDER BY estimated_precision DESC, support_count DESC, created_at;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$namingPolicy", 1);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        using var reader = command.ExecuteReader();
        var suggestions = new List<JobSuggestion>();
        while (reader.Read())
        {
            var kind = reader.GetString(2);
            // A kind this job now refuses must never survive to a decision: the confirm path would
            // patch a stance the operator just removed.
            if (StoppedByStance(stance, kind))
                continue;

            // Filing decides per document, so a boundary suggestion has no split line to split at.
            // It is excluded here, not deleted.
            if (filePerDocument && (kind == "boundary-opening" || kind == "boundary-continuation"
                || kind == "separator-sheet" || kind == "boundary-barcode"))
                continue;

            // A value format whose rule this engine no longer materialises would promise patches
            // the processor has nowhere to record; one it never exposed has none to promise.
            if (kind == "field-format" && !FieldFormatStillSupported(null, job,
                reader.GetString(11), allowAutomaticReplacement: false))
                continue;

            // Like the value format: a decodable barcode family whose recipe this engine no
            // longer materialises has no length rule to measure a page against.
            if (kind == "boundary-barcode" && !BoundaryBarcodeStillSupported(null, jobId,
                reader.GetString(11)))
                continue;

            // Contract-seeded jobs never propose schema: new fields and types belong to the contract author.
            if (destinationBound && (SuggestionArea.Of(kind) is "new-types" or "new-fields"))
                continue;

            // Column 11 is payload_json, read as null when absent; only document-type rows get a
            // label.
            var (proposedLabel, proposedLabelIsGuess) = ProposedLabelOf(kind,
                reader.IsDBNull(11) ? null : reader.GetString(11));
            JobSuggestion suggestion = ReadSuggestion(reader);

            bool requiresOperatorDecision = RequiresOperatorSuggestionDecision(job, kind,
                reader.IsDBNull(11) ? null : reader.GetString(11));
            // Titles are rewritten against the current job only for document-type rows whose
            // proposed name is not a guess, and proposed fields are read only when such a row also
            // needs an operator decision. Evidence ids come from the evidence JSON's member list,
            // falling back to BoundaryEvidenceDocumentIds when that gives null.
            suggestions.Add(suggestion with
            {
                Title = kind == "document-type" && !proposedLabelIsGuess
                    ? CurrentTypeTitle(suggestion.Title, proposedLabel, suggestion.SupportCount, job)
                    : suggestion.Title,
                Detail = kind == "document-type" ? CurrentTypeApplyDetail(suggestion.Detail, proposedLabel, job) : suggestion.Detail,
                RequiresOperatorDecision = requiresOperatorDecision,
                ProposedFields = kind == "document-type" && requiresOperatorDecision && !proposedLabelIsGuess
                    ? ReadSuggestedTypeFields(null, jobId, suggestion.Key, proposedLabel)
                    : null,
                EvidenceDocumentIds = EvidenceMemberIds(reader.IsDBNull(10) ? null : reader.GetString(10))
                    ?? BoundaryEvidenceDocumentIds(jobId, reader.IsDBNull(10) ? null : reader.GetString(10)),
                ProposedLabel = proposedLabel,
                ProposedLabelIsGuess = proposedLabelIsGuess,
                // The consequences of the decision, rendered without touching a file.
                DecisionDetails = DescribeSuggestionDecision(
                    job,
                    kind,
                    reader.IsDBNull(11) ? null : reader.GetString(11),
                    reader.IsDBNull(10) ? null : reader.GetString(10))
            });
        }

        return suggestions;
    }

    /// <summary>
    /// The type name a document-type suggestion proposes, and whether that name is only the
    /// reader's guess; no label for other kinds or a payload that cannot be read.
    /// </summary>
    private static (string? Label, bool IsGuess) ProposedLabelOf(string kind, string? payload)
    {
        // Example: a payload with proposedName "  Invoice " and namedByReader true gives
        // ("Invoice", true); a blank name, another kind or malformed JSON gives (null, false).
        if (kind != "document-type" || string.IsNullOrWhiteSpace(payload)) return (null, false);
        try
        {
            // Web defaults match JSON property names regardless of case.
            var proposal = JsonSerializer.Deserialize<DocumentTypeSuggestionPayload>(
                payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return string.IsNullOrWhiteSpace(proposal?.ProposedName)
                ? (null, false)
                : (proposal.ProposedName.Trim(), proposal.NamedByReader);
        }
        catch (JsonException)
        {
            return (null, false);
        }
    }

    /// <summary>The member documents the evidence lists by id, or null when it lists none.</summary>
    private static IReadOnlyList<string>? EvidenceMemberIds(string? evidenceJson)
    {
        // Accepts either a bare JSON array or an object holding a memberDocumentIds array.
        if (string.IsNullOrWhiteSpace(evidenceJson)) return null;
        using var evidence = TryReadSuggestionDetailJson(evidenceJson);
        var root = evidence?.RootElement;
        if (root?.ValueKind == JsonValueKind.Object && root.Value.TryGetProperty("memberDocumentIds", out var members))
            root = members;
        if (root?.ValueKind != JsonValueKind.Array) return null;
        // Non-string entries are skipped, and an empty result comes back as null so the caller can
        // fall back to another source: [1, "d7"] gives ["d7"], and [] gives null.
        var ids = root.Value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!).ToArray();
        return ids.Length > 0 ? ids : null;
    }

    /// <summary>
    /// Whether this candidate needs an operator's decision before it can be applied.
    /// </summary>
    internal static bool RequiresOperatorSuggestionDecision(JobDefinition? job, string kind, string? payload)
    {
        // new-field and separator-sheet candidates always need a decision, whatever their payload.
        if (kind is "new-field" or "separator-sheet")
            return true;
        // A naming rule puts the proposed label in front of documents, so keeping it is an operator's
        // word - unless the label already belongs to the contract as written, where the rule is
        // already the contract and every door recording the decision would answer 'already applied'
        // and leave the suggestion pending forever.
        if (kind != "document-type" || job is null || string.IsNullOrWhiteSpace(payload))
            return false;
        try
        {
            var proposed = JsonSerializer.Deserialize<DocumentTypeSuggestionPayload>(
                payload, new JsonSerializerOptions(JsonSerializerDefaults.Web))?.ProposedName;
            // Example: for a job with type "Invoice", proposedName " invoice " needs no decision
            // because the comparison trims and ignores case, while "Receipt" would need one.
            return !string.IsNullOrWhiteSpace(proposed)
                && !job.DocumentTypes.Any(type => type.Name.Equals(proposed.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists recently self-applied suggestions, meaning candidates now in applied status with at
    /// least one self-apply decision, newest update first.
    /// </summary>
    public IReadOnlyList<JobSuggestion> ListSelfAppliedSuggestions(string jobId, int limit = 5)
    {
        using var guard = Enter(nameof(ListSelfAppliedSuggestions));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT candidate.candidate_id, candidate.suggestion_key, candidate.kind, candidate.status,
                   candidate.title, candidate.detail, candidate.support_count,
                   candidate.estimated_precision, candidate.created_at, candidate.updated_at
            FROM suggestion_candidates AS candidate
            WHERE candidate.job_id = $jobId
              AND candidate.status = 'applied'
              AND EXISTS (
                  SELECT 1 FROM suggestion_decisions AS decision
                  WHERE decision.candidate_id = candidate.candidate_id
                    AND decision.decision = 'self-apply')
            ORDER BY candidate.updated_at DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The limit is held to 1..20.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 20));
        using var reader = command.ExecuteReader();
        var suggestions = new List<JobSuggestion>();
        while (reader.Read())
            suggestions.Add(ReadSuggestion(reader));

        return suggestions;
    }

    /// <summary>
    /// Lists the newest operator corrections and verifications for a job, reading through EnterRead
    /// and _readConnection rather than Enter and _connection.
    /// </summary>
    public IReadOnlyList<OperatorCorrection> ListOperatorCorrections(string jobId, int limit = 100)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = """
            SELECT event_id, occurred_at, kind, target_id, before_json, after_json, metadata_json
            FROM correction_events
            WHERE job_id = $jobId
              AND kind IN ('field-value-correction', 'document-type-correction', 'line-item-correction',
                           'field-value-verified', 'document-type-verified', 'line-items-verified', 'document-confirmed', 'confirmation-withdrawn')
            ORDER BY occurred_at DESC, rowid DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The limit is held to 1..500; rowid breaks ties between events that share an occurred_at
        // value.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        using var reader = command.ExecuteReader();
        var corrections = new List<OperatorCorrection>();
        while (reader.Read())
        {
            var kind = reader.GetString(2);
            var target = reader.GetString(3);
            // The target splits at its first colon: "field:Total" gives type "field" and, for
            // field kinds, name "Total". With no colon, or a colon at position 0, the whole target
            // becomes the type and the name falls back to "Field".
            var separator = target.IndexOf(':');
            var targetType = separator > 0 ? target[..separator] : target;
            // A withdrawn confirmation takes its display name from the name property of the before
            // JSON.
            var targetName = kind switch
            {
                "document-type-correction" or "document-type-verified" => "Document type",
                "line-item-correction" or "line-items-verified" => "Line items",
                "document-confirmed" => "Whole document",
                "confirmation-withdrawn" => ReadJsonString(reader.IsDBNull(4) ? null : reader.GetString(4), "name") ?? "Confirmation",
                _ => separator > 0 ? target[(separator + 1)..] : "Field"
            };
            // Before and after values are rendered per kind by CorrectionDisplayValue, and the
            // metadata's via property is passed through as is.
            corrections.Add(new OperatorCorrection(
                reader.GetString(0),
                DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                kind,
                targetType,
                targetName,
                CorrectionDisplayValue(reader.IsDBNull(4) ? null : reader.GetString(4), kind),
                CorrectionDisplayValue(reader.IsDBNull(5) ? null : reader.GetString(5), kind),
                ReadJsonString(reader.IsDBNull(6) ? null : reader.GetString(6), "via")));
        }

        return corrections;
    }

    /// <summary>
    /// Turns a stored before or after JSON into one display string, choosing the property by kind;
    /// blank input or malformed JSON gives null.
    /// </summary>
    private static string? CorrectionDisplayValue(string? json, string kind)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A root that is not an object, such as a bare string or number, is shown as its own
            // text.
            if (root.ValueKind != JsonValueKind.Object)
                return root.ToString();
            // Only a JSON true counts as confirmed, and when verified is present,
            // documentTypeVerified is not consulted.
            if (kind == "confirmation-withdrawn")
                return (root.TryGetProperty("verified", out var verified) || root.TryGetProperty("documentTypeVerified", out verified))
                       && verified.ValueKind == JsonValueKind.True ? "Confirmed" : "Not confirmed";
            // A type correction's new type is written under "type"; its before value is the whole document, under "documentType".
            if ((kind is "document-type-correction" or "document-type-verified")
                && (root.TryGetProperty("type", out var documentType) || root.TryGetProperty("documentType", out documentType)))
                return documentType.GetString();
            if (kind == "line-item-correction" && root.TryGetProperty("row", out var row))
                return row.ValueKind == JsonValueKind.Object ? LineItemCorrectionText(row) : null;
            // Other kinds look first for field.value, then for a top-level value shown as its
            // text, then for description.
            if (root.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.Object &&
                field.TryGetProperty("value", out var nested))
                return nested.GetString();
            if (root.TryGetProperty("value", out var value))
                return value.ToString();

            return root.TryGetProperty("description", out var description) ? description.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string LineItemCorrectionText(JsonElement row)
    {
        JsonElement? Part(string name) =>
            row.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;
        var number = Part("rowNumber")?.ValueKind == JsonValueKind.Number && Part("rowNumber")!.Value.TryGetInt32(out var rowNumber)
            ? rowNumber : (int?)null;
        var description = Part("description")?.ValueKind == JsonValueKind.String ? Part("description")!.Value.GetString()?.Trim() : null;
        // Quantity, unit price and amount are used only when stored as JSON strings; numeric
        // values are ignored.
        string? optional(string name) => Part(name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
        var quantity = optional("quantity");
        var unitPrice = optional("unitPrice");
        var amount = optional("amount");
        var head = quantity != null && unitPrice != null ? $"{quantity} × {unitPrice}"
            : quantity != null ? $"Quantity {quantity}"
            : unitPrice != null ? $"Unit price {unitPrice}" : "";
        if (amount != null) head = head.Length > 0 ? $"{head} = {amount}" : amount;
        var content = string.Join(" · ", new[] { description, head }.Where(part => !string.IsNullOrEmpty(part)));
        var label = number is { } line ? $"Line {line}" : "Line";
        return content.Length > 0 ? $"{label}: {content}" : label;
    }

    /// <summary>
    /// Lists apply, self-apply and undo decisions for the job, newest first, each joined to its
    /// candidate's kind, title and current status; the limit is held to 1..100.
    /// </summary>
    public IReadOnlyList<JobSuggestionHistoryEntry> ListJobSuggestionHistory(string jobId, int limit = 30)
    {
        using var guard = Enter(nameof(ListJobSuggestionHistory));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT decision.decision_id, decision.candidate_id, candidate.kind, candidate.title,
                   decision.decision, candidate.status, decision.job_schema_version, decision.occurred_at
            FROM suggestion_decisions AS decision
            INNER JOIN suggestion_candidates AS candidate
                ON candidate.candidate_id = decision.candidate_id
            WHERE decision.job_id = $jobId
              AND decision.decision IN ('apply', 'self-apply', 'undo')
            ORDER BY decision.occurred_at DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
        using var reader = command.ExecuteReader();
        var history = new List<JobSuggestionHistoryEntry>();
        while (reader.Read())
        {
            history.Add(new JobSuggestionHistoryEntry(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt32(6),
                DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture)));
        }

        return history;
    }

    /// <summary>
    /// Records a not-now, snooze or never decision. The decision text is trimmed and lower-cased,
    /// so " Snooze " maps to status snoozed, and any other word throws before anything is written.
    /// </summary>
    public JobSuggestion DecideJobSuggestion(
        string jobId, string suggestionId, string decision, DateTimeOffset? snoozedUntil = null)
    {
        using var guard = Enter(nameof(DecideJobSuggestion));
        var normalized = decision.Trim().ToLowerInvariant();
        var status = normalized switch
        {
            "not-now" => "dismissed",
            "snooze" => "snoozed",
            "never" => "never",
            _ => throw new InvalidDataException("Suggestion decision must be not-now, snooze, or never.")
        };
        // The status update and the decision row share one transaction, so a failure before Commit
        // leaves neither written.
        using var transaction = _connection.BeginTransaction();
        var candidate = ReadSuggestionCandidate(transaction, jobId, suggestionId)
                        ?? throw new InvalidDataException("Suggestion was not found.");
        if (candidate.Suggestion.Status == "applied")
            throw new InvalidDataException("This suggestion was already applied. Undo it from the history instead.");
        var job = ReadJob(transaction, jobId)
                  ?? throw new InvalidDataException("Job was not found.");
        var now = DateTimeOffset.UtcNow;
        // Only snoozing keeps a date: the caller's date, or by default one day after the start of
        // the current UTC date. Other decisions set snoozed_until to NULL.
        var deferredUntil = status == "snoozed" ? snoozedUntil ?? now.Date.AddDays(1) : default(DateTimeOffset?);
        using (var update = _connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE suggestion_candidates
                SET status = $status, snoozed_until = $snoozedUntil, updated_at = $updatedAt
                WHERE candidate_id = $candidateId AND job_id = $jobId;
                """;
            update.Parameters.AddWithValue("$status", status);
            update.Parameters.AddWithValue("$snoozedUntil", deferredUntil?.ToString("O") ?? (object)DBNull.Value);
            update.Parameters.AddWithValue("$updatedAt", now.ToString("O"));
            update.Parameters.AddWithValue("$candidateId", suggestionId);
            update.Parameters.AddWithValue("$jobId", jobId);
            update.ExecuteNonQuery();
        }

        // The decision row stores the normalized word rather than the mapped status, together with
        // the job's schema version.
        InsertSuggestionDecision(transaction, candidate, job.SchemaVersion,
            normalized, null, null, now);
        transaction.Commit();
        // Returns the candidate as it was read, with only its status and update time replaced.
        return candidate.Suggestion with
        {
            Status = status,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// The name override, excluded member ids and kept field names are forwarded unchanged to
    /// ApplyJobSuggestion.
    /// </summary>
    public JobSuggestionApplyResult ApplyJobAdjustment(string jobId, string suggestionId, string? proposedNameOverride = null, IReadOnlyList<string>? excludedMemberIds = null, IReadOnlyList<string>? keptFieldNames = null)
    {
        // Operator adjustments are never self-applied and always go through the operator's
        // decision.
        return ApplyJobSuggestion(
            jobId,
            suggestionId,
            selfApplied: false,
            proposedNameOverride,
            excludedMemberIds,
            requireOperatorDecision: true,
            keptFieldNames);
    }
}
