/*
 * Re-settles review state while carrying legacy table confirmations forward, withdraws one field's
 * confirmation along with the learning evidence it fed, re-proves stored layout table maps against
 * confirmed table rows, and reads confirmed table truth. Resettling works in two passes. A read
 * transaction that is always rolled back gathers candidates, proofs are captured with no
 * transaction open, and an immediate transaction then re-reads everything, saves, and records
 * fingerprint rebases only for proofs that still hold. Withdrawal checks for active learning
 * before and after taking `_learningStartGate`, and once more in the database, before it writes.
 * Confirmed-table reads route to an incremental replay whenever a job id is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Re-saves a batch, or only the documents in `only`, and for each document whose only change
    /// is the historical table review removal, records a rebase from its confirmed fingerprint to
    /// the settled one. Returns WholeBatch when the job or batch is gone, NotInSlices or Documents
    /// when a selection leaves nothing to save, otherwise Documents or WholeBatch depending on how
    /// the save was applied.
    /// </summary>
    private DocumentStore.Resettled ResettleLegacyBatchPreservingConfirmation(
        string jobId,
        string batchId,
        IReadOnlySet<string> only = null,
        bool keepStandingTeaching = false)
    {
        List<LegacyTableConfirmation> candidates = new();
        JobDefinition job;
        using (SqliteTransaction transaction = _connection.BeginTransaction())
        {
            job = ReadJob(transaction, jobId);
            // With a selection, the correction reader loads only the slices that hold those
            // documents, and its extra outputs are ignored in this pass.
            ProcessResult batch = only == null
                ? ReadBatch(transaction, jobId, batchId)
                : ReadBatchForCorrections(
                    transaction, jobId, batchId, only, out _, out _);
            if (job is null || batch is null || IsDeletedJob(transaction, jobId))
            {
                return DocumentStore.Resettled.WholeBatch;
            }

            foreach (DocumentResult document in batch.Documents)
            {
                if (only is not null && !only.Contains(document.Id))
                {
                    continue;
                }
                // A document is a candidate only if its type still exists on the job and settling
                // it afresh would differ from its stored form by nothing but the historical table
                // review removal.
                if (TypeOf(job, document) is null
                    || !IsOnlyHistoricalTableReviewRemoval(
                        document,
                        ReviewState.Settle(
                            document,
                            false,
                            policy: null)))
                {
                    continue;
                }
                LegacyTableConfirmation confirmation =
                    ReadLegacyTableConfirmation(
                        transaction, jobId, batchId, document);
                if (confirmation is not null)
                {
                    candidates.Add(confirmation);
                }
            }
            // This transaction only gives a consistent read, and rolling it back makes sure
            // nothing from this pass is written.
            transaction.Rollback();
        }
        List<(LegacyTableConfirmation Candidate, DocumentConfirmationProof Proof)>
            prepared = new();
        // The finally block disposes every proof in `prepared`, including on the early returns
        // inside this try.
        try
        {
            foreach (LegacyTableConfirmation candidate in candidates)
            {
                // Proofs are captured with no transaction open. With `failIfUnavailable` false, a
                // document whose proof cannot be captured is skipped rather than failing the
                // resettle.
                DocumentConfirmationProof proof = TryCaptureDocumentConfirmationProof(
                    job, candidate.Document, failIfUnavailable: false);
                if (proof is null)
                {
                    continue;
                }
                // A proof that does not seal the recorded fingerprint never reaches `prepared`, so
                // it is disposed here, because the finally block would not see it.
                if (!proof.Seals(candidate.Fingerprint))
                {
                    proof.Dispose();
                    continue;
                }
                prepared.Add((candidate, proof));
            }

            using SqliteTransaction transaction = _connection.BeginTransaction(deferred: false);
            // Everything is read again under the immediate write transaction, because the job, the
            // batch or the confirmations may have changed since the first pass.
            JobDefinition currentJob = ReadJob(transaction, jobId);
            bool hasSelectedSlices = false;
            ProcessResult currentBatch = only == null
                ? ReadBatch(transaction, jobId, batchId)
                : ReadBatchForCorrections(
                    transaction,
                    jobId,
                    batchId,
                    only,
                    out hasSelectedSlices,
                    out _);
            if (currentJob is null || currentBatch is null || IsDeletedJob(transaction, jobId))
            {
                return DocumentStore.Resettled.WholeBatch;
            }
            // A selection that matches no stored slice ends the resettle without saving.
            if (only != null && !hasSelectedSlices)
            {
                return DocumentStore.Resettled.NotInSlices;
            }
            HashSet<string> selected = null;
            if (only != null)
            {
                // The selection keeps ids that exist in the current batch and are listed in
                // `only`, then drops documents already exported or frozen. If none remain, nothing
                // is saved.
                selected = currentBatch.Documents
                    .Select(document => document.Id)
                    .Where(only.Contains)
                    .ToHashSet(StringComparer.Ordinal);
                selected.ExceptWith(ExportedOrFrozenDocumentIds(
                    transaction, batchId));
                if (selected.Count == 0)
                {
                    return DocumentStore.Resettled.Documents;
                }
            }
            (LegacyTableConfirmation Candidate, DocumentConfirmationProof Proof)[] current =
                prepared.Where(item =>
                {
                    // A prepared proof is kept only if its document is still present, its latest
                    // legacy confirmation is the same event, the proof still seals that event's
                    // fingerprint, and the proof matches the current job and document. This
                    // discards proofs made stale between the two passes.
                    DocumentResult document = currentBatch.Documents.SingleOrDefault(
                        document => document.Id == item.Candidate.Document.Id);
                    if (document is null)
                    {
                        return false;
                    }
                    LegacyTableConfirmation latest = ReadLegacyTableConfirmation(
                        transaction, jobId, batchId, document);
                    return latest is not null
                        && latest.EventId == item.Candidate.EventId
                        && item.Proof.Seals(latest.Fingerprint)
                        && item.Proof.Matches(currentJob, document, _json);
                }).ToArray();
            // Without a selection the whole batch is saved. Otherwise only the selected ids are
            // saved, the ids outside `only` are passed separately, and `keepStandingTeaching` is
            // forwarded as `teachingSettledAfter`.
            if (selected is null)
            {
                SaveBatch(
                    transaction, jobId, currentBatch);
            }
            else
            {
                SaveBatch(
                    transaction, jobId, currentBatch,
                    selected,
                    null,
                    currentBatch.Documents
                        .Where(document => only.Contains(document.Id) is false)
                        .Select(document => document.Id)
                        .ToList(),
                    teachingSettledAfter: keepStandingTeaching);
            }
            // The result is Documents only when a selection existed and `_lastSaveWasRowTargeted`,
            // read right after the save, reports a row-targeted write.
            DocumentStore.Resettled resettled =
                _lastSaveWasRowTargeted && selected is not null
                    ? DocumentStore.Resettled.Documents
                    : DocumentStore.Resettled.WholeBatch;
            // After a whole-batch save the settled batch is read once and shared across the
            // candidates. A failed read throws, and the transaction is disposed without
            // committing.
            ProcessResult resettledBatch = resettled ==
                DocumentStore.Resettled.WholeBatch
                ? ReadBatch(transaction, jobId, batchId)
                    ?? throw new InvalidDataException(
                        "The resettled batch could not be read.")
                : null;
            foreach ((LegacyTableConfirmation candidate, DocumentConfirmationProof proof) in current)
            {
                // `Single` cannot miss here, because `current` holds only candidates whose
                // document was found in `currentBatch`.
                DocumentResult document = currentBatch.Documents.Single(
                    document => document.Id == candidate.Document.Id);
                DocumentResult settled = resettledBatch is null
                    ? ReadSingleStoredDocument(
                        jobId, batchId, candidate.Document.Id, transaction)
                    : resettledBatch.Documents.SingleOrDefault(
                        document => document.Id == candidate.Document.Id);
                // A rebase row is written only if the settled document still differs from the
                // pre-save document by nothing but the historical removal, and its new fingerprint
                // can be computed in the Meaning seal form from the proof's page assets.
                if (settled is not null
                    && IsOnlyHistoricalTableReviewRemoval(document, settled)
                    && TryComputeDocumentConfirmationFingerprint(
                        currentJob,
                        settled,
                        proof.PageAssets,
                        _json,
                        out string successor,
                        ConfirmationSealForm.Meaning))
                {
                    using SqliteCommand command = _connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText =
                        """
                        INSERT INTO confirmation_review_rebases(
                            event_id,job_id,batch_id,document_id,derivation_version,
                            original_fingerprint,settled_fingerprint,created_at)
                        VALUES($eventId,$jobId,$batchId,$documentId,$version,$original,$settled,$createdAt);
                        """;
                    command.Parameters.AddWithValue(
                        "$eventId", candidate.EventId);
                    command.Parameters.AddWithValue("$jobId", jobId);
                    command.Parameters.AddWithValue("$batchId", batchId);
                    command.Parameters.AddWithValue("$documentId", document.Id);
                    // The rows written here are recorded with derivation version 1.
                    command.Parameters.AddWithValue("$version", 1);
                    command.Parameters.AddWithValue(
                        "$original", candidate.Fingerprint);
                    command.Parameters.AddWithValue("$settled", successor);
                    command.Parameters.AddWithValue(
                        "$createdAt",
                        DateTimeOffset.UtcNow.ToString("O"));
                    command.ExecuteNonQuery();
                }
            }
            // The rebases commit together with the save, and the owed resettle is noted only after
            // that commit succeeds.
            transaction.Commit();
            string leaveJobId = jobId;
            string leaveBatchId = batchId;
            HashSet<string> leaveSelected = selected;
            // A whole-batch resettle notes every document that was not confirmed as a whole in the
            // batch read under the write transaction.
            if (selected is null)
            {
                leaveSelected = currentBatch.Documents
                    .Where(document => !document.ConfirmedAsWhole)
                    .Select(document => document.Id)
                    .ToHashSet(StringComparer.Ordinal);
            }
            NoteOwedResettle(leaveJobId, leaveBatchId, leaveSelected);
            return resettled;
        }
        finally
        {
            // Proofs are disposed whether the method returns, throws or skips the rebase for a
            // candidate.
            foreach ((LegacyTableConfirmation _, DocumentConfirmationProof proof) in prepared)
            {
                proof.Dispose();
            }
        }
    }

    /// <summary>
    /// Un-verifies one non-table field on a stored document and returns the re-read document. Each
    /// precondition throws: no active learning, the same schema version, a present and unexported
    /// document, an existing field, and a stored field identical to `expectedField`. In one
    /// transaction it logs a learning reset and a correction event, retires the document's
    /// evidence, confirmed choice observations and routes for that field, and saves the document.
    /// </summary>
    internal DocumentResult WithdrawFieldConfirmation(
        string jobId,
        string batchId,
        string documentId,
        string fieldId,
        FieldResult expectedField,
        int expectedSchemaVersion)
    {
        EnsureChoiceSchema();
        // This quick check runs before warming the save readings, so the warming is skipped when
        // learning is already busy.
        if (_learning.HasActiveWork(jobId))
        {
            throw new InvalidOperationException("Learning is updating this job. Try undoing the confirmation again shortly.");
        }
        WarmSaveReadings(jobId, [batchId], true, false);
        lock (_learningStartGate)
        {
        // The check is repeated under `_learningStartGate`, because learning could have started
        // between the first check and taking the lock.
        if (_learning.HasActiveWork(jobId))
        {
            throw new InvalidOperationException(
                "Learning is updating this job. Try undoing the confirmation again shortly.");
        }
        RecoverInterruptedLearningSessions();
        using var guard = EnterWarmed(
            jobId,
            [batchId],
            () => Enter("WithdrawFieldConfirmation"),
            true,
            true);
        using SqliteTransaction transaction = _connection.BeginTransaction(deferred: false);
        JobDefinition job = ReadJob(transaction, jobId)
            ?? throw new InvalidDataException("That job no longer exists.");
        // A changed schema version means the caller reviewed an older setup, so the withdrawal is
        // refused instead of applied to a different definition.
        if (job.SchemaVersion != expectedSchemaVersion || IsDeletedJob(transaction, jobId))
            {
                throw new InvalidOperationException("The job setup changed. Reopen the document before undoing its confirmation.");
            }
            DocumentResult document = ReadSingleStoredDocument(jobId, batchId, documentId, transaction)
                ?? throw new InvalidDataException("That document is no longer available for review.");
            if (ExportedOrFrozenDocumentIds(transaction, batchId).Contains(documentId))
            {
                throw new InvalidOperationException("Export has already started for this document.");
            }
            JobDocumentTypeDefinition type = TypeOf(job, document)
                ?? throw new InvalidDataException("That document type no longer exists.");
            JobFieldDefinition definedField = type.Fields.SingleOrDefault(value => value.Id == fieldId)
                ?? throw new InvalidDataException("That field no longer exists.");
            // Table fields are refused, so only scalar field confirmations are withdrawn here.
            if (definedField.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Choose a field value, not a table.");
            }
            (FieldResult Item, int Index)[] matches = document.Fields
                .Select((value, index) => (value, index))
                .Where(item => item.value.FieldId == fieldId
                    || (string.IsNullOrWhiteSpace(item.value.FieldId)
                        && item.value.Name.Equals(definedField.Name, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // Matching is by field id, or by a case-insensitive name for fields with a blank id.
            // Exactly one match is required, for example two blank-id fields sharing the name give
            // a length of 2 and throw. The match must also serialize, with `_json`, identically to
            // `expectedField`, so a difference in any serialized property counts as a change.
            if (matches.Length != 1
                || !matches[0].Item.Verified
                || JsonSerializer.Serialize(matches[0].Item, _json)
                    != JsonSerializer.Serialize(expectedField, _json))
            {
                throw new InvalidOperationException("That field changed. Its newer answer was preserved.");
            }
            // Learning sessions are checked again inside the write transaction. A running, resting
            // or stopping session blocks the withdrawal, even if the in-memory check passed.
            using (SqliteCommand runningSessions = _connection.CreateCommand())
            {
                runningSessions.Transaction = transaction;
                runningSessions.CommandText = """
                    SELECT COUNT(*) FROM learning_sessions WHERE job_id=$job AND state IN ('running','resting','stopping');
                    """;
                runningSessions.Parameters.AddWithValue("$job", jobId);
                if (Convert.ToInt64(runningSessions.ExecuteScalar()) != 0)
                {
                    throw new InvalidOperationException(
                        "Learning is updating this job. Try undoing the confirmation again shortly.");
                }
            }
            // The same reset id links the learning_resets row, the event metadata and the evidence
            // retirement below.
            string resetId = Guid.NewGuid().ToString("N");
            string occurredAt = DateTimeOffset.UtcNow.ToString("O");
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The correction event stores the field before the change and the same field with
                // Verified false after it, so the ledger shows exactly the confirmation that was
                // undone.
                command.CommandText =
                    """
                    INSERT INTO learning_resets(reset_id,job_id,type_id,scope,field_id,created_at,scope_name,origin)
                    VALUES($reset,$job,$type,'field',$field,$at,$name,'withdrawal');
                    INSERT INTO correction_events(event_id,job_id,batch_id,occurred_at,kind,target_id,before_json,after_json,metadata_json)
                    VALUES($event,$job,$batch,$at,'confirmation-withdrawn',$document,$before,$after,$metadata);
                    """;
                command.Parameters.AddWithValue("$reset", resetId);
                command.Parameters.AddWithValue("$event", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$type", type.Id);
                command.Parameters.AddWithValue("$field", fieldId);
                command.Parameters.AddWithValue("$at", occurredAt);
                // The scope name joins the type name and the field name with ": ", for example
                // "Invoice: Total".
                command.Parameters.AddWithValue("$name", type.Name + ": " + definedField.Name);
                command.Parameters.AddWithValue("$batch", batchId);
                command.Parameters.AddWithValue("$document", documentId);
                command.Parameters.AddWithValue("$before", JsonSerializer.Serialize(matches[0].Item, _json));
                command.Parameters.AddWithValue("$after", JsonSerializer.Serialize(matches[0].Item with { Verified = false }, _json));
                command.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(new
                    { scope = "field", field = fieldId, reset = resetId }, _json));
                command.ExecuteNonQuery();
            }
            // Evidence retirement is limited to this one document through the single-element id
            // set.
            RetireSelectedLearningEvidence(
                transaction,
                resetId,
                jobId,
                "field",
                definedField.Name,
                new HashSet<string>(StringComparer.Ordinal) { documentId },
                null);
            using (SqliteCommand choicesCommand = _connection.CreateCommand())
            {
                choicesCommand.Transaction = transaction;
                // Only confirmed observations are removed, and the field name comparison ignores
                // case.
                choicesCommand.CommandText = """
                    DELETE FROM choice_observations
                    WHERE job_id=$job AND document_id=$document AND field_name=$field COLLATE NOCASE AND confirmed=1;
                    """;
                choicesCommand.Parameters.AddWithValue("$job", jobId);
                choicesCommand.Parameters.AddWithValue("$document", documentId);
                choicesCommand.Parameters.AddWithValue("$field", definedField.Name);
                choicesCommand.ExecuteNonQuery();
            }
            RetireWithdrawnRoutes(transaction, jobId, type, "field", definedField);
            // The fields are copied into an array so the stored document's list is left unchanged
            // while the copy is edited.
            FieldResult[] fields = document.Fields.ToArray();
            fields[matches[0].Index] = matches[0].Item with { Verified = false };
            // The document is no longer confirmed as a whole once any one of its fields is
            // un-verified.
            DocumentResult updated = document with { Fields = fields, ConfirmedAsWhole = false };
            // The batch is re-read inside the transaction, and only this document is replaced
            // before the save targets its id.
            ProcessResult batch = ReadBatch(transaction, jobId, batchId);
            if (batch is null)
            {
                throw new InvalidDataException("That batch no longer exists.");
            }
            SaveBatch(
                transaction,
                jobId,
                batch with
                {
                    Documents = batch.Documents
                        .Select(value => value.Id == documentId ? updated : value)
                        .ToArray()
                },
                [documentId]);
            MarkLayoutEvidenceDirty(transaction, jobId, batchId, false, true);
            transaction.Commit();
            // The layout catch-up and `FieldEvidenceChanged` run only after the commit, and the
            // returned document is read outside the finished transaction.
            QueueLayoutCatchUpForConfirmation(jobId);
            FieldEvidenceChanged?.Invoke(jobId);
            return ReadSingleStoredDocument(jobId, batchId, documentId, null);
        }
    }

    /// <summary>
    /// Re-proves layout table maps that have no header variants and whose renderer version is stale
    /// for their separator form. For each one it extracts rows from confirmed example pages of the
    /// same job that carry the map's header anchor. A map reproducing any page's confirmed rows
    /// gets its version bumped, and any other map is deleted. A summary is written to standard
    /// error.
    /// </summary>
    private void RevalidateStaleTableMaps()
    {
        // Maps without a description separator are stale unless they are at version 3. Maps with
        // one are compared against `RendererVersionFor('—', false)`.
        const int rendererVersion = 3;
        List<(string JobId, LayoutTableMapper.TableMap Map)> stale = new();
        using (SqliteCommand select = _connection.CreateCommand())
        {
            select.CommandText =
                """
                SELECT job_id, layout_id, header_anchor, footer_anchor, built_from, description_separator FROM layout_table_maps
                WHERE header_variants IS NULL AND renderer_version <> CASE WHEN description_separator IS NULL THEN $version ELSE $separatorVersion END;
                """;
            select.Parameters.AddWithValue("$version", rendererVersion);
            select.Parameters.AddWithValue(
                "$separatorVersion",
                LayoutTableMapper.RendererVersionFor('—', false));
            using SqliteDataReader reader = select.ExecuteReader();
            while (reader.Read())
            {
                stale.Add((
                    reader.GetString(0),
                    new LayoutTableMapper.TableMap(
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetInt32(4))
                    {
                        DescriptionSeparator = reader.IsDBNull(5)
                            ? null
                            : reader.GetString(5)[0]
                    }));
            }
        }
        if (stale.Count == 0)
        {
            return;
        }
        // Confirmed examples are built once per job and cached, so `examplePages` counts each
        // job's pages only once, even when several of its maps are stale.
        Dictionary<string, List<ConfirmedExample>> examplesByJob =
            new(StringComparer.Ordinal);
        int examplePages = 0;
        int kept = 0;
        int discarded = 0;
        int reproducingNone = 0;
        foreach ((string jobId, LayoutTableMapper.TableMap map) in stale)
        {
            if (!examplesByJob.TryGetValue(jobId, out List<ConfirmedExample> examples))
            {
                examples = ConfirmedExamplePages(
                    ReadConfirmedTableTruth(_connection, _json, jobId, transaction: null)
                        .RowsByDocument,
                    jobId);
                examplesByJob[jobId] = examples;
                examplePages += examples.Count;
            }
            int reproduced = 0;
            foreach (ConfirmedExample example in examples)
            {
                // Only pages whose anchors include the map's header anchor can prove it.
                if (!example.Anchors.Contains(map.HeaderAnchor))
                {
                    continue;
                }
                IReadOnlyList<LayoutTableMapper.MappedRow> rows =
                    LayoutTableMapper.Extract(map, example.SpatialText);
                // One agreeing page is enough to keep the map, so the scan stops at the first
                // match.
                if (rows != null && LayoutTableMapper.RowsAgree(rows, example.Rows))
                {
                    reproduced++;
                    break;
                }
            }
            if (reproduced > 0)
            {
                using SqliteCommand update = _connection.CreateCommand();
                update.CommandText =
                    """
                    UPDATE layout_table_maps SET renderer_version = $version
                    WHERE job_id = $jobId AND layout_id = $layout;
                    """;
                // A kept map is stamped with the version for its own separator, so the stale query
                // will not pick it up again.
                update.Parameters.AddWithValue(
                    "$version",
                    LayoutTableMapper.RendererVersionFor(map.DescriptionSeparator, false));
                update.Parameters.AddWithValue("$jobId", jobId);
                update.Parameters.AddWithValue("$layout", map.LayoutId);
                update.ExecuteNonQuery();
                kept++;
                continue;
            }
            using (SqliteCommand delete = _connection.CreateCommand())
            {
                delete.CommandText =
                    "DELETE FROM layout_table_maps WHERE job_id = $jobId AND layout_id = $layout;";
                delete.Parameters.AddWithValue("$jobId", jobId);
                delete.Parameters.AddWithValue("$layout", map.LayoutId);
                delete.ExecuteNonQuery();
                discarded++;
                if (reproduced == 0)
                {
                    reproducingNone++;
                }
            }
        }
        // For example, 4 stale maps of which 1 reproduces a page are logged as kept 1 and
        // discarded 3.
        Console.Error.WriteLine(
            $"[layout-index] spatial render is now v{rendererVersion}: re-proved {stale.Count} "
            + $"table map(s) against {examplePages} confirmed example page(s) of their own jobs - kept {kept}, discarded {discarded}"
            + (reproducingNone > 0
                ? $" (of which {reproducingNone} reproduce no confirmed example at all)"
                : string.Empty)
            + (discarded > 0
                ? "; the discarded relearn from the correction ledger."
                : "."));
    }

    /// <summary>
    /// Returns the confirmed table rows keyed by document, taken from the routed read below.
    /// </summary>
    private Dictionary<string, IReadOnlyList<LineItemRow>> ConfirmedTableRowsByDocument(
        string jobId,
        SqliteTransaction transaction = null)
        => ReadConfirmedTableTruth(jobId, transaction).RowsByDocument;

    /// <summary>
    /// With a job id, the incremental replay is used, and it receives the transaction's connection
    /// only when that connection is not the writer connection. Without a job id, a full replay runs
    /// on the transaction's connection or `_connection`.
    /// </summary>
    private ConfirmedTableTruthReplay ReadConfirmedTableTruth(
        string jobId,
        SqliteTransaction transaction = null)
    {
        if (jobId is not null)
        {
            return ReadIncrementalConfirmedTableTruth(
                jobId,
                transaction,
                transaction is not null
                    && !ReferenceEquals(transaction.Connection, _writerConnection)
                    ? transaction.Connection
                    : null);
        }
        return ReadConfirmedTableTruth(
            transaction?.Connection ?? _connection,
            _json,
            jobId,
            transaction);
    }

    /// <summary>
    /// Test entry that always runs the full replay, inside the store's `Enter` guard.
    /// </summary>
    internal ConfirmedTableTruthReplay ReadConfirmedTableTruthInFullForTests(
        string jobId)
    {
        using var guard = Enter(nameof(ReadConfirmedTableTruthInFullForTests));
        return ReadConfirmedTableTruth(_connection, _json, jobId, transaction: null);
    }

    /// <summary>
    /// Test entry that goes through the routing above, so a non-null job id uses the incremental
    /// replay.
    /// </summary>
    internal ConfirmedTableTruthReplay ReadConfirmedTableTruthForTests(string jobId)
    {
        using var guard = Enter(nameof(ReadConfirmedTableTruthForTests));
        return ReadConfirmedTableTruth(jobId, transaction: null);
    }
}
