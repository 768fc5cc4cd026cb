using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    public JobSuggestionApplyResult UndoJobSuggestion(
        string jobId,
        string suggestionId)
    {
        // Verify the status outside the gate first: the status probe creates the
        // review scope, and Enter asserts that no aggregate scope is open.
        var (found, status) = SuggestionStatusOutsideGate(jobId, suggestionId);
        // When the probe finds the row, its status is checked before taking the gate; the same
        // checks repeat inside the transaction because the status can change between the probe and
        // the lock.
        if (found)
        {
            if (status == null) throw new InvalidDataException("Suggestion was not found.");
            if (status != "applied") throw new InvalidDataException("This suggestion is not in use, so there is nothing to undo.");
        }
        // Everything from here to Commit runs under the job gate and one transaction, so the
        // candidate read, the conflict checks and the save see one consistent state.
        using var _ = EnterWarmed(jobId, null, () => Enter("UndoJobSuggestion"), true);
        using var scope = _connection.BeginTransaction();
        var candidate = ReadSuggestionCandidate(scope, jobId, suggestionId)
            ?? throw new InvalidDataException("Suggestion was not found.");
        if (candidate.Suggestion.Status != "applied")
        {
            throw new InvalidDataException("This suggestion is not in use, so there is nothing to undo.");
        }
        var current = ReadJob(scope, jobId) ?? throw new InvalidDataException("Job was not found.");
        string? beforeJson;
        string? afterJson;
        int applyVersion = 0;
        // Only the newest apply or self-apply decision that still carries a before snapshot is
        // used. Its job_schema_version is the revision the apply produced, and the newer-change
        // checks below compare against it.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = scope;
            command.CommandText =
            """
            SELECT before_json, after_json, job_schema_version
            FROM suggestion_decisions
            WHERE job_id = $jobId AND candidate_id = $candidateId
              AND decision IN ('apply', 'self-apply') AND before_json IS NOT NULL
            ORDER BY occurred_at DESC
            LIMIT 1;
            """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$candidateId", suggestionId);
            using var reader = command.ExecuteReader();
            var hasApply = reader.Read();
            beforeJson = hasApply && !reader.IsDBNull(0) ? reader.GetString(0) : null;
            afterJson = hasApply && !reader.IsDBNull(1) ? reader.GetString(1) : null;
            // applyVersion stays 0 when no apply row exists, but restored is then null and the
            // method throws before that 0 is used.
            if (hasApply) applyVersion = reader.GetInt32(2);
        }
        var restored = beforeJson is null
            ? null
            : JsonSerializer.Deserialize<JobDefinition>(beforeJson, _json);
        if (restored is null)
        {
            throw new InvalidDataException("The applied job change has no recoverable previous version.");
        }
        // For field-scoped kinds, any later apply of the same kind on the same type and field
        // blocks the undo. For example, an apply at version 7 followed by another at version 9
        // means undoing the version 7 change would overwrite the version 9 settings.
        if (candidate.TargetFieldId is not null
            && candidate.Suggestion.Kind is "field-format" or "barcode-field" or "field-instruction")
        {
            using var fieldCommand = _connection.CreateCommand();
            fieldCommand.Transaction = scope;
            fieldCommand.CommandText =
                """
                SELECT EXISTS(SELECT 1 FROM suggestion_decisions d
                  JOIN suggestion_candidates c ON c.candidate_id=d.candidate_id AND c.job_id=d.job_id
                  WHERE d.job_id=$job AND c.kind=$kind AND c.target_type_id IS $type
                    AND c.target_field_id=$field AND d.job_schema_version>$version
                    AND d.decision IN ('apply','self-apply'));
                """;
            fieldCommand.Parameters.AddWithValue("$job", jobId);
            fieldCommand.Parameters.AddWithValue("$kind", candidate.Suggestion.Kind);
            // The query uses "IS $type", so a null target type matches only rows whose target type
            // is also null, which "=" would never do.
            fieldCommand.Parameters.AddWithValue("$type", (object?)candidate.TargetTypeId ?? DBNull.Value);
            fieldCommand.Parameters.AddWithValue("$field", candidate.TargetFieldId);
            fieldCommand.Parameters.AddWithValue("$version", applyVersion);
            if (Convert.ToInt64(fieldCommand.ExecuteScalar()) != 0)
            {
                throw new InvalidDataException("This field has a newer learned change. Its newer settings were kept.");
            }
        }
        // A boundary lesson restores only its own boundary branch. The rest of
        // the snapshot may legitimately contain later jobs-menu/layout changes;
        // do not reject those later edits or rewind them.
        if (candidate.Suggestion.Kind == "boundary-opening"
            || candidate.Suggestion.Kind == "boundary-continuation")
        {
            var afterVersion = afterJson is null
                ? null
                : JsonSerializer.Deserialize<JobDefinition>(afterJson, _json);
            if (afterVersion is null)
            {
                throw new InvalidDataException("The boundary lesson has no recoverable applied version.");
            }
            // Boundary undo needs three versions: current, before and after. The branch this
            // lesson changed can then be reverted while later edits elsewhere in current survive.
            restored = BoundaryProfileUndo.Restore(
                current,
                restored,
                afterVersion,
                candidate.Suggestion.Kind);
        }
        if (candidate.Suggestion.Kind is
            "line-item-shift" or "line-item-quantity-balance" or "table-reading")
        {
            // Table-kind undo takes the type and field identity from the candidate payload, not
            // from the job, so it still targets the same field after other edits.
            var undoPayload = JsonSerializer.Deserialize<LineItemShiftSuggestionPayload>(
                    candidate.PayloadJson, _json)
                ?? throw new InvalidDataException("The table lesson has no recoverable field identity.");
            var afterVersion = afterJson is null
                ? null
                : JsonSerializer.Deserialize<JobDefinition>(afterJson, _json);
            if (afterVersion is null)
            {
                throw new InvalidDataException("The table lesson has no recoverable applied version.");
            }
            restored = TableRepairUndo.Restore(
                current,
                restored,
                afterVersion,
                candidate.Suggestion.Kind,
                undoPayload.TypeId,
                undoPayload.FieldId);
        }
        if (candidate.Suggestion.Kind == "field-instruction")
        {
            var afterVersion = afterJson is null
                ? null
                : JsonSerializer.Deserialize<JobDefinition>(afterJson, _json);
            if (afterVersion is null)
            {
                throw new InvalidDataException("The guidance lesson has no recoverable applied version.");
            }
            // This replaces the whole-snapshot restore with a merge against current. It keeps
            // instruction rules that were edited after the apply.
            restored = InstructionRuleUndo.Restore(current, restored, afterVersion);
        }
        if (candidate.Suggestion.Kind == "barcode-field")
        {
            var payload = JsonSerializer.Deserialize<BarcodeFieldSuggestionPayload>(
                    candidate.PayloadJson,
                    _json)
                ?? throw new InvalidDataException("The reading change has no recoverable field identity.");
            // The old field values come from the before snapshot. If that type or field is missing
            // there, no earlier reading settings can be put back.
            var oldType = restored.DocumentTypes.FirstOrDefault(type => type.Id == payload.TypeId);
            var oldField = oldType?.Fields.FirstOrDefault(field => field.Id == payload.FieldId);
            if (oldField is null)
            {
                throw new InvalidDataException("The original field no longer has recoverable reading settings.");
            }
            var currentType = current.DocumentTypes.FirstOrDefault(type => type.Id == payload.TypeId);
            var currentField = currentType?.Fields.FirstOrDefault(field => field.Id == payload.FieldId);
            // Undo goes ahead only while the field still shows exactly what this suggestion set.
            // Any later change to barcode reading, symbology or prefix is treated as a newer edit
            // and kept.
            if (currentField is null
                || !currentField.ReadBarcode
                || currentField.BarcodeSymbology != payload.Symbology
                || currentField.BarcodeValuePrefix != payload.ValuePrefix)
            {
                throw new InvalidDataException("This field's reading settings changed again. Its newer settings were kept.");
            }
            // Only the four barcode settings of one field are copied back onto current. Every
            // other part of the job keeps its present value.
            restored = current with
            {
                DocumentTypes = current.DocumentTypes.Select(type => type.Id != payload.TypeId
                    ? type
                    : type with
                    {
                        Fields = type.Fields.Select(field => field.Id != payload.FieldId
                            ? field
                            : field with
                            {
                                ReadBarcode = oldField.ReadBarcode,
                                BarcodeSymbology = oldField.BarcodeSymbology,
                                BarcodeValuePrefix = oldField.BarcodeValuePrefix,
                                LearnedFromCount = oldField.LearnedFromCount,
                            }).ToList(),
                    }).ToList(),
            };
        }
        if (candidate.Suggestion.Kind == "field-format")
        {
            var payload = JsonSerializer.Deserialize<FieldFormatSuggestionPayload>(
                    candidate.PayloadJson,
                    _json)
                ?? throw new InvalidDataException("The format change has no recoverable field identity.");
            var oldType = restored.DocumentTypes.FirstOrDefault(type => type.Id == payload.TypeId);
            var oldField = oldType?.Fields.FirstOrDefault(field => field.Id == payload.FieldId);
            if (oldField is null)
            {
                throw new InvalidDataException("The original field no longer has a recoverable format.");
            }
            var currentType = current.DocumentTypes.FirstOrDefault(type => type.Id == payload.TypeId);
            var currentField = currentType?.Fields.FirstOrDefault(field => field.Id == payload.FieldId);
            // The format is reverted only while the field's pattern still equals the one this
            // suggestion applied. ValuePattern and FormatExample are restored together so the
            // example keeps matching the pattern.
            if (currentField is null || currentField.ValuePattern != payload.ValuePattern)
            {
                throw new InvalidDataException("This field's format changed again after the suggestion was applied. Its newer settings were kept.");
            }
            restored = current with
            {
                DocumentTypes = current.DocumentTypes.Select(type => type.Id != payload.TypeId
                    ? type
                    : type with
                    {
                        Fields = type.Fields.Select(field => field.Id != payload.FieldId
                            ? field
                            : field with { ValuePattern = oldField.ValuePattern, FormatExample = oldField.FormatExample }).ToList(),
                    }).ToList(),
            };
        }
        if (candidate.Suggestion.Kind == "boundary-barcode")
        {
            var payload = JsonSerializer.Deserialize<BoundaryBarcodeSuggestionPayload>(
                    candidate.PayloadJson,
                    _json)
                ?? throw new InvalidDataException("The barcode change has no recoverable identity.");
            // Separation is reverted only while the job still separates on the barcode prefix this
            // suggestion set.
            if (current.SeparationMode != "existing-barcode"
                || current.SeparationBarcodeText != payload.ValuePrefix)
            {
                throw new InvalidDataException("Document separation changed again after this suggestion. Its newer settings were kept.");
            }
            // Only the two separation settings go back to their pre-apply values; the rest of
            // current is kept.
            restored = current with
            {
                SeparationMode = restored.SeparationMode,
                SeparationBarcodeText = restored.SeparationBarcodeText,
            };
        }
        // Widening rules can be preserved after a real job edit. A genuinely
        // stale whole snapshot would rewind that edit, so keep the conflict
        // protection only on non-semantic compatibility records.
        if (candidate.Suggestion.Kind is not
                ("field-format" or "barcode-field" or "table-reading"
                 or "boundary-barcode" or "boundary-opening" or "boundary-continuation"
                 or "line-item-shift" or "line-item-quantity-balance"
                 or "field-instruction")
            && current.SchemaVersion != applyVersion)
        {
            throw new InvalidDataException("A newer job change is in use; nothing was changed.");
        }
        // The restored job is validated before it is saved, so a failed check rolls back the whole
        // transaction, including the rule rows and the status change below.
        ValidateJob(restored);
        var saved = SaveJobCore(
            scope,
            restored,
            "suggestion-undone:" + candidate.Suggestion.Key,
            null);
        // Restore the exact rule rows that the apply changed. Deleting every
        // learned-rule row for a shared lesson would remove its other members'
        // proof. Only rule id, source candidate and source suggestion join a
        // modified row to one suggestion, so any other edit stays protected.
        RestoreRuleRows(scope, jobId, suggestionId);
        // A hierarchy lesson's regrouping acts in a rebuild, not the job rules
        // the snapshot restore reverses. Release those exact grouping rows so
        // Undo is followed by a rebuild that no longer groups the members.
        var removedRegroupings =
            candidate.Suggestion.Kind is "boundary-opening" or "boundary-continuation"
                ? RestoreBoundaryLessonRegroupings(scope, jobId, suggestionId)
                : 0;

        var occurredAt = DateTimeOffset.UtcNow;
        // The undone candidate becomes dismissed, not pending, so the next refresh cannot offer it
        // again. TrySelfApply also skips candidates that have an 'undo' decision.
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = scope;
            // A pending suggestion means "never ask again"; preserve that intent.
            command.CommandText =
                """
                UPDATE suggestion_candidates
                SET status = 'dismissed', snoozed_until = NULL, updated_at = $updatedAt
                WHERE candidate_id = $candidateId AND job_id = $jobId;
                """;
            command.Parameters.AddWithValue("$updatedAt", occurredAt.ToString("O"));
            command.Parameters.AddWithValue("$candidateId", suggestionId);
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }
        // The undo decision stores current as its before and saved as its after, which gives a
        // record of exactly what this undo replaced.
        InsertSuggestionDecision(
            scope,
            candidate,
            saved.SchemaVersion,
            "undo",
            JsonSerializer.Serialize(current, _json),
            JsonSerializer.Serialize(saved, _json),
            occurredAt);

        scope.Commit();
        // The returned suggestion mirrors the row written above: dismissed, with the same
        // timestamp.
        var undone = new JobSuggestionApplyResult(
            saved,
            candidate.Suggestion with { Status = "dismissed", UpdatedAt = occurredAt },
            0)
        {
            // A revert returns the lesson's members to work the match stage has
            // already asked about: name the waiting group so the screen
            // offers to resume there instead of in the inbox.
            OpenWork = removedRegroupings > 0
                ? new BoundaryLessonOpenWork(
                    0,
                    0,
                    removedRegroupings,
                    0,
                    OpenWorkSummary(0, 0, removedRegroupings))
                : null,
        };
        return undone;
    }

    private IReadOnlyList<DoubtedLayoutCandidate> RefreshJobSuggestions(string jobId)
    {
        // Setup and field-region learning may point at the same missing form.
        // Mine once per job revision and let every caller read that result.
        var trace = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        var traceId = trace ? Guid.NewGuid().ToString("N") : string.Empty;
        var clock = Stopwatch.StartNew();
        var previous = 0L;
        void Mark(string phase)
        {
            if (!trace) return;
            var total = clock.ElapsedMilliseconds;
            EngineLog.Write(
                $"{EngineLogTerm.Word(traceId)} SQL RefreshJobSuggestions {clock.Elapsed} path={EngineLogTerm.Word(jobId)} phase={EngineLogTerm.Word(phase)} phaseMs={total - previous} totalMs={total}");
            previous = total;
        }
        Mark("gate-wait-start");
        try
        {
            // Each job has its own lock object, so refreshes of the same job run one at a time and
            // refreshes of different jobs do not block each other. Entries in the gate map are
            // created on first use and never removed here.
            lock (_suggestionRefreshGates.GetOrAdd(jobId, _ => new object()))
            {
                Mark("gate-acquired");
                RefreshJobSuggestionsCore(jobId, Mark, out var doubted);
                return doubted;
            }
        }
        finally
        {
            Mark("finished");
        }
    }

    private void RefreshJobSuggestionsCore(
        string jobId,
        Action<string> mark,
        out IReadOnlyList<DoubtedLayoutCandidate>? doubtedCandidates)
    {
        doubtedCandidates = null;
        // The snapshot is read before any gate is taken. Its EvidenceRevision is checked again
        // under the write transaction before anything is published.
        var snapshot = ReadSuggestionMiningSnapshot(jobId);
        mark("snapshot");
        // A null snapshot leaves doubtedCandidates null, and the caller then returns null.
        if (snapshot is null) return;
        var doubted = DoubtedLayoutsUnlocked(jobId);
        doubtedCandidates = doubted.Candidates;
        mark("doubted-layouts");
        snapshot = snapshot with
        {
            LayoutTypeAnswers = ReadLayoutTypeAnswersUnlocked(jobId),
            DoubtedLayoutMembers = doubted.Members,
        };
        mark("layout-type-answers");
        // A changed source file and its new evidence are both valid future
        // work. Mine now; 0042 either preserves their fresh revision or makes
        // StalePath remove the row.
        var drafts = MineSuggestions(snapshot);
        mark("mining");
        bool hierarchyAuthority;
        using (var reader = Enter("RefreshJobSuggestionsCore"))
        {
            // This binding is read under the gate. The same flag then controls both the filtering
            // of drafts here and the extra dismissal after publish.
            hierarchyAuthority = ReadJobDestinationBinding(null, jobId)?.SchemaAuthority == "destination";
            if (hierarchyAuthority)
            {
                // Destination schema authority owns every new-hierarchy
                // prompt server-side. A carried job rule cannot restore only
                // one half of that policy: it must never ask for either.
                drafts = drafts
                    .Where(draft => SuggestionArea.Of(draft.Kind) is not
                        ("new-types" or "new-fields"))
                    .ToList();
            }
        }
        mark("destination-policy");
        // With no drafts and no destination authority, the only possible work is dismissing stale
        // pending rows. If none exist, the method returns without opening a write transaction.
        if (drafts.Count == 0 && !hierarchyAuthority)
        {
            using var reader = Enter("RefreshJobSuggestionsCore");
            // A clean path checks its pending rows before paying for a
            // namespace write transaction and publish write transaction.
            using var pending = _connection.CreateCommand();
            pending.CommandText = """
                SELECT EXISTS(
                    SELECT 1 FROM suggestion_candidates
                    WHERE job_id = $jobId AND kind IN ('document-type','field-format','boundary-barcode') AND status = 'pending'
                      AND (kind <> 'document-type' OR naming_policy_version = $namingPolicy));
                """;
            pending.Parameters.AddWithValue("$jobId", snapshot.Job.Id);
            pending.Parameters.AddWithValue(
                "$namingPolicy",
                1);
            if (Convert.ToInt32(pending.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                return;
            }
        }
        // Test a publish by pausing outside the writer and incrementing the
        // same revision a concurrent job editor advances. BEGIN must recheck it.
        BeforeSuggestionRevisionPublishForTests?.Invoke(jobId);
        mark("publish-gate-wait-start");
        using var writer = Enter("RefreshJobSuggestionsCore");
        mark("publish-gate-acquired");
        // The transaction is not deferred, so the write lock is taken at BEGIN. The revision read
        // right after it cannot change before Commit.
        using var scope = _connection.BeginTransaction(deferred: false);
        // If the evidence moved since the snapshot, the transaction is dropped without a commit,
        // and no draft from this stale mining run is published.
        if (ReadSuggestionEvidenceRevision(scope, snapshot.Job.Id)
            != snapshot.EvidenceRevision)
        {
            // Any member change invalidates this mining snapshot before publish.
            return;
        }
        foreach (var draft in drafts) UpsertSuggestionCandidate(scope, snapshot.Job.Id, draft);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = scope;
            // Only the kinds listed here are swept. A pending row of these kinds whose key was not
            // mined this time gets dismissed. With no drafted keys, every such pending row is
            // dismissed.
            var draftedKeys = drafts.Where(draft => draft.Kind
                    is "document-type" or "field-format" or "boundary-barcode")
                .Select(draft => draft.Key).ToList();
            var activeKeyNotInList = string.Join(", ",
                draftedKeys.Select((_, index) => $"$k{index}"));
            // A current miner owns these presentational forms. Once trained or
            // below threshold, a stale row must leave the visible list.
            command.CommandText =
                """
                UPDATE suggestion_candidates
                SET status = 'dismissed', updated_at = $updatedAt
                WHERE job_id = $jobId AND kind IN ('document-type','field-format','boundary-barcode') AND status = 'pending'
                  AND (kind <> 'document-type' OR naming_policy_version = $namingPolicy)
                  AND (kind <> 'boundary-barcode' OR $boundaryMined = 1)
                """
                + (draftedKeys.Count > 0 ? "\nAND suggestion_key NOT IN (" + activeKeyNotInList + ")" : "") + ";";
            // For jobs with one file per document, no boundary-barcode drafts are mined, so those
            // rows are left alone instead of being dismissed as stale.
            command.Parameters.AddWithValue(
                "$boundaryMined",
                SeparationMode.IsFilePerDocument(snapshot.Job.SeparationMode) ? 0 : 1);
            command.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$jobId", snapshot.Job.Id);
            command.Parameters.AddWithValue(
                "$namingPolicy",
                1);
            // Each key is bound as its own parameter ($k0, $k1 and so on), which keeps the
            // generated placeholder list in line with the values.
            for (var index = 0; index < draftedKeys.Count; index++)
            {
                command.Parameters.AddWithValue($"$k{index}", draftedKeys[index]);
            }
            command.ExecuteNonQuery();
        }
        if (hierarchyAuthority)
        {
            // Keep only the decisions supported by the signed schema package.
            // A stale carried document/new-field row is not actionable now.
            using var command = _connection.CreateCommand();
            command.Transaction = scope;
            command.CommandText =
                """
                UPDATE suggestion_candidates
                SET status='dismissed',updated_at=$updatedAt
                WHERE job_id=$jobId AND status IN ('pending','snoozed')
                  AND kind IN ('document-type','new-field');
                """;
            command.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$jobId", snapshot.Job.Id);
            command.ExecuteNonQuery();
        }
        scope.Commit();
        mark("published");
        // Apply high-consensus instructions only after their drafts commit; the
        // healing path then snaps the still-queued work and clears dependents.
        foreach (var draft in drafts.Where(SelfApplies))
        {
            TrySelfApply(jobId, draft);
        }
        mark("self-apply");
    }

    public int ApplyLearningToWaitingWork(string jobId)
    {
        // The version is read before settling. If settling changes the evidence, the certified
        // check below fails and the cache is left as it was.
        var version = LearningEvidenceVersion(jobId);
        lock (_appliedLearning)
        {
            // When every part of the version matches what was last certified, the learning has
            // already reached waiting work, and the call does no work.
            if (_appliedLearning.TryGetValue(jobId, out var seen)
                && seen.Applied == version.Applied
                && seen.Corrections == version.Corrections
                && seen.Signature == version.Signature
                && seen.Tuning == version.Tuning)
            {
                return 0;
            }
        }
        // Settling commits move the evidence revision, so only an
        // evidence-stable pass may certify the learning the revision names.
        var applied = SettleTypesFromLearningRecorded(jobId, out var settledEvidence);
        // If settling returned no evidence, the version read at the start stands in for it.
        var certified = settledEvidence ?? version;
        // Signature is left out of this comparison: settling commits move the revision, while the
        // counts and tuning must stay equal for the pass to be certified.
        if (certified.Tuning != version.Tuning
            || certified.Applied != version.Applied
            || certified.Corrections != version.Corrections)
        {
            return applied;
        }
        lock (_appliedLearning)
        {
            _appliedLearning[jobId] = certified;
        }
        return applied;
    }

    private (int Applied, int Corrections, long Signature, TypeProfileTuning Tuning) LearningEvidenceVersion(
        string jobId)
    {
        using var reader = Enter("LearningEvidenceVersion");
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT (SELECT COUNT(*) FROM document_type_observations\n" +
            "        WHERE job_id = $jobId AND verified_type IS NOT NULL AND " +
            TeachesType("document_type_observations", "$jobId") + "),\n" +
            "       (SELECT COUNT(*) FROM correction_events WHERE job_id = $jobId),\n" +
            """
                   COALESCE((SELECT revision FROM suggestion_evidence_state
                             WHERE job_id = $jobId), 0);
                """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var values = command.ExecuteReader();
        // A read with no row yields zero counts and revision 0. Tuning is always looked up, in
        // either case.
        return values.Read()
            ? (values.GetInt32(0),
                values.GetInt32(1),
                values.GetInt64(2),
                TypeTuningFor(jobId))
            : (0, 0, 0, TypeTuningFor(jobId));
    }

    internal long WaitingWorkRevisionForTests(string jobId) =>
        LearningEvidenceVersion(jobId).Signature;

    internal static bool KindCanEverSelfApply(string kind)
    {
        // Auditable upper bound: a kind is only a candidate for generic
        // self-application when its draft could ever satisfy SelfApplies.
        // Current schema authority is still resolved at decision time; a
        // schema-scoped document/field kind stays blocked there regardless.
        return SelfApplies(new SuggestionCandidateDraft(
            "audit", kind, "audit", "audit", int.MaxValue, 1.0, null, null, "{}", "{}"));
    }

    private static bool SelfApplies(SuggestionCandidateDraft draft)
    {
        // Self-apply needs the field-instruction kind, at least 4 supporting cases, and precision
        // at or above DecisiveShare. For example, 3 cases never qualify, whatever their precision.
        return draft.Kind.Equals("field-instruction", StringComparison.Ordinal)
            && draft.SupportCount >= 4
            && draft.EstimatedPrecision >=
                TypeEvidenceLearning.DecisiveShare;
    }

    private bool TrySelfApply(string jobId, SuggestionCandidateDraft draft)
    {
        string? candidateId;
        using (var reader = Enter("TrySelfApply"))
        {
            using var command = _connection.CreateCommand();
            // Only a pending candidate that was never deferred, dismissed, undone or refused
            // qualifies. This keeps an undone lesson from reapplying itself.
            command.CommandText =
                """
                SELECT candidate.candidate_id
                FROM suggestion_candidates AS candidate
                WHERE candidate.job_id = $jobId
                  AND candidate.suggestion_key = $key
                  AND candidate.status = 'pending'
                  AND NOT EXISTS (
                      SELECT 1 FROM suggestion_decisions AS decision
                      WHERE decision.candidate_id = candidate.candidate_id
                        AND decision.decision IN ('not-now', 'dismiss', 'undo', 'never'))
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$key", draft.Key);
            candidateId = command.ExecuteScalar() as string;
        }
        // Nothing pending (already applied, dismissed, or open collisions):
        // nothing to self-apply yet; a later refresh will snap the heal.
        if (candidateId is null) return false;
        try
        {
            ApplyJobSuggestion(jobId, candidateId, selfApplied: true);
            return true;
        }
        catch (InvalidDataException)
        {
            // Another kind (a table proposal) owns this field schema; that
            // kind's confirmed row leads the inbox until it is answered.
            return false;
        }
    }

    /// <summary>
    /// The typed examples the add-type Retrieve prompt learns from: every
    /// labeled document in this content, by the reader's cue match.
    /// </summary>
    public IReadOnlyList<DocumentTypeExample> GetDocumentTypeExamples(
        string jobId,
        int limit)
    {
        // Re-entrant: the classifier's reference scan reads these under a lock
        // it already holds; a second EnterCore read there deadlocked.
        if (Monitor.IsEntered(_gate))
        {
            using var reader = Enter("GetDocumentTypeExamples");
            return GetDocumentTypeExamplesCore(jobId, limit);
        }
        return ReadTypeHintSnapshot(jobId, limit).Examples;
    }

    private IReadOnlyList<DocumentTypeExample> GetDocumentTypeExamplesCore(
        string jobId,
        int limit)
    {
        // This runs under the caller's Enter scope; no independent guard here.
        return ReadDocumentTypeExamples(_connection, null, jobId, limit);
    }

}
