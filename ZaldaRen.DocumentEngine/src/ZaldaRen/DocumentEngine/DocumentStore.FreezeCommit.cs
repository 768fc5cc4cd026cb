/*
 * Freezes a batch's ready documents into export records inside one SQLite transaction and decides,
 * document by document, whether a document may be exported at all. CommitFreezeReadSet pairs the
 * current read set with a preflight by index, re-checks that each prepared name is still the first
 * free candidate, then writes the snapshot, name reservation and effects, and moves the row to the
 * frozen state. The name helpers SelectPreflightName, PreparedNameIsStillFirstAvailable and
 * NameCandidate walk the same ordinal sequence, so the preflight choice and the commit check
 * agree. ComputeFreezeStateToken hashes job configuration rows, the connection's configuration and
 * the batch snapshot revision into a SHA-256 token using length-prefixed, type-tagged values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Walks the current read set and the preflight side by side by index, so both lists must hold
    /// the same documents in the same order. Names chosen earlier in the loop are added to their
    /// group's reserved set, so a later document in the same scope and folder cannot take the same
    /// name. Returns one frozen StoredExport per document, in read order.
    /// </summary>
    private IReadOnlyList<StoredExport> CommitFreezeReadSet(
        SqliteTransaction transaction, FreezeReadSet current, FreezeExternalPreflight preflight,
        string trigger)
    {
        // A null batch or a count mismatch means the read set no longer matches what the preflight
        // prepared, so nothing is written.
        if (current.BatchId == null || current.Documents.Count != preflight.Documents.Count)
        {
            throw new InvalidOperationException("The export read set changed before it could be frozen.");
        }
        // Outer keys are compared ordinally; each inner set ignores case, so "Invoice" and
        // "INVOICE" count as the same reserved name.
        var reservedKeys = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var frozenExports = new List<StoredExport>(current.Documents.Count);
        for (var summaryIndex = 0; summaryIndex < current.Documents.Count; summaryIndex++)
        {
            FreezeDocumentRead read = current.Documents[summaryIndex];
            PreparedFreezeDocument prepared = preflight.Documents[summaryIndex];
            // Index pairing is only valid while both lists name the same document at each
            // position.
            if (!read.DocumentId.Equals(prepared.DocumentId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The export document order changed before it could be frozen.");
            }
            string folderKey = ReservationFolderKey(read.Filing.LogicalFolders);
            // The NUL separator keeps the scope and folder parts apart, so different scope and
            // folder splits cannot join into the same key.
            string reservationKey = read.ReservationScope + "\0" + folderKey;
            if (!reservedKeys.TryGetValue(reservationKey, out HashSet<string>? groupReserved))
            {
                // The first document of a group seeds the set from its own reserved keys; later
                // documents union theirs in, because each read carries its own copy of the keys.
                groupReserved = new HashSet<string>(read.ReservedNameKeys, StringComparer.OrdinalIgnoreCase);
                reservedKeys.Add(reservationKey, groupReserved);
            }
            else
            {
                groupReserved.UnionWith(read.ReservedNameKeys);
            }
            // Uses the destination names the preflight saw as occupied, together with the
            // reservations gathered so far, without touching the disk again.
            if (!PreparedNameIsStillFirstAvailable(
                read.Filing, groupReserved, prepared.DestinationOccupiedKeys, prepared.Name))
            {
                // The serial transaction remains authoritative and never writes partial names.
                throw new FreezeNameReservationConflictException();
            }
            // Reserve the chosen name for the rest of this loop, so the next document in the same
            // folder must move on to a later ordinal.
            groupReserved.Add(prepared.Name.ResolvedBaseName);
            string exportId = $"exp_{Guid.NewGuid():N}";
            bool exceptionRoute = read.Exception != null;
            // A per-document route is used only when the settings define type routes; otherwise
            // the job-level destination settings decide.
            ExportResolvedRoute? route = current.Settings.TypeRoutes.Count > 0 ? read.Route : null;
            // Without a route, filing by name follows from a filesystem destination kind.
            bool filesByName = route?.FilesByName ?? current.Settings.DestinationKind == "filesystem";
            // Exception-routed documents are always PDF only; other documents are PDF only when
            // they file by name and the settings ask for "pdf-only".
            bool pdfOnly = exceptionRoute || (filesByName && current.Settings.Files == "pdf-only");
            // Three cases: an exception route gets a filesystem snapshot with only the pdf role, a
            // route that files by name gets a filesystem snapshot with pdf, metadata and OCR roles
            // plus its cloud destination id, and anything else is built from the job's destination
            // binding.
            ExportDestinationSnapshot destinationSnapshot = exceptionRoute
                ? new ExportDestinationSnapshot(
                    "filesystem", current.DestinationBinding.BindingId, current.DestinationBinding.BindingRevision,
                    null, null, null, null, null, null, null, "zaldaRen", ["pdf"], null,
                    null)
                : route is { FilesByName: true }
                ? new ExportDestinationSnapshot(
                    "filesystem", current.DestinationBinding.BindingId, current.DestinationBinding.BindingRevision,
                    null, null, null, null, null, null, null, "zaldaRen",
                    ["pdf", "metadata-json", "ocr-text"], null, route.CloudDestinationId)
                : BuildDestinationSnapshot(
                    current.DestinationBinding, read.Schema, current.DestinationConnection?.RemoteConnectionId);
            // The exception case already carries only the pdf role; this narrows the other two
            // cases.
            if (pdfOnly && !exceptionRoute)
            {
                destinationSnapshot = destinationSnapshot with { DeliveryRoles = ["pdf"] };
            }
            // The name root is the document's own root for exception routes, the document's root
            // for typed routes that file by name, the settings' destination root for job-level
            // filing by name, and null otherwise.
            var snapshot = new ExportSnapshot(
                5, exportId, current.Job.Id, current.Job.Name, current.Job.SchemaVersion, current.BatchId,
                read.DocumentId, trigger, DateTimeOffset.UtcNow,
                read.Schema, read.Document, current.Settings.FilingPlan,
                current.Settings.PdfProfile,
                prepared.Name, current.Settings.LocalStoreRoot,
                exceptionRoute ? read.NameRoot : route != null ? (filesByName ? read.NameRoot : null) : (filesByName ? current.Settings.DestinationRoot : null), current.Settings.RetentionDays,
                prepared.PageAssets, destinationSnapshot,
                new ExportGeneratorSnapshot(DocumentPipeline.ProductVersion, "zaldaren-skia-searchable-pdf/5"), pdfOnly ? "pdf-only" : null,
                read.Exception);
            // The export row is inserted first so the reservation and effects written next can
            // refer to its id.
            InsertFrozenExport(transaction, snapshot);
            AttachNameReservation(
                transaction, current.Job.Id, exportId, prepared.Name, read.ReservationScope);
            InsertExportEffects(transaction, snapshot);
            // Writes the exception route back into the stored document JSON, but only while the
            // row is still active and its JSON is valid; otherwise zero rows change.
            if (exceptionRoute)
            {
                using SqliteCommand exceptionCommand = _connection.CreateCommand();
                exceptionCommand.Transaction = transaction;
                exceptionCommand.CommandText =
                    """
                    UPDATE batch_documents SET document_json = json_set(document_json, '$.exceptionRoute', json($route))
                    WHERE batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active'
                      AND json_valid(document_json);
                    """;
                exceptionCommand.Parameters.AddWithValue(
                    "$route", JsonSerializer.Serialize(read.Document.ExceptionRoute, _json));
                exceptionCommand.Parameters.AddWithValue("$batchId", current.BatchId);
                exceptionCommand.Parameters.AddWithValue("$documentId", read.DocumentId);
                exceptionCommand.ExecuteNonQuery();
            }
            // Freezing is conditional on the row still being active, so a concurrent change shows
            // up as a zero row count below.
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Worked example: terminal rows at -1 and -3 (a hole at -2) give MIN = -3, so this row
            // takes -4. With no terminal rows COALESCE yields 0 and the row takes -1. The outer
            // MIN with 0 keeps the result at -1 or lower even if a terminal row sits at a positive
            // position.
            command.CommandText =
                """
                UPDATE batch_documents
                SET workflow_state = 'frozen', export_id = $exportId,
                    -- Terminal documents no longer participate in workspace
                    -- ordering. Keep their immutable row for provenance and the
                    -- anti-resurrection gate, but move it below the active range
                    -- so compact active positions can be rewritten safely.
                    -- Take the slot below the lowest one in use, never a count:
                    -- a frozen row returned to work leaves a hole, and a count
                    -- would then name a slot another terminal row still holds.
                    position = MIN(COALESCE((
                        SELECT MIN(terminal.position) FROM batch_documents AS terminal
                        WHERE terminal.batch_id = $batchId
                          AND terminal.workflow_state <> 'active'), 0), 0) - 1
                WHERE batch_id = $batchId AND document_id = $documentId
                  AND workflow_state = 'active';
                """;

            command.Parameters.AddWithValue("$exportId", exportId);
            command.Parameters.AddWithValue("$batchId", current.BatchId);
            command.Parameters.AddWithValue("$documentId", read.DocumentId);
            // Any count other than 1 means the row is no longer active for this batch.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("The document changed while export was freezing it.");
            }
            // The returned record starts with the "frozen" status, an empty list and a zero count.
            frozenExports.Add(new StoredExport(
                snapshot, "frozen", null, null, null, null, null, null, [], 0));
        }
        // Counts are refreshed once after all rows change, not after each document.
        UpdateActiveBatchCounts(transaction, current.BatchId);
        return frozenExports;
    }


    /// <summary>
    /// Loads the reserved resolved keys for one scope and folder into a case-insensitive set.
    /// </summary>
    private HashSet<string> ReadReservedNameKeys(
        SqliteTransaction transaction, string reservationScope, IReadOnlyList<string> logicalFolders)
    {
        using SqliteCommand command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT resolved_key FROM export_name_reservations
            WHERE reservation_scope_key = $scope AND folder_key = $folder;
            """;
        command.Parameters.AddWithValue("$scope", reservationScope);
        // Uses the same folder key as CommitFreezeReadSet, so reads and commits look at the same
        // reservation group.
        command.Parameters.AddWithValue("$folder", ReservationFolderKey(logicalFolders));
        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            reserved.Add(reader.GetString(0));
        }
        return reserved;
    }

    /// <summary>
    /// Tries ordinals from 1 upward and returns the first candidate that is neither reserved nor
    /// present at the destination. As a side effect it fills destinationOccupied with every name
    /// found on disk, which the commit step later uses instead of the disk. Example: with "INVOICE"
    /// reserved, ordinal 1 is skipped and ordinal 2, the base plus its short ordinal suffix, is
    /// returned if it is free.
    /// </summary>
    private static ExportName SelectPreflightName(
        FilingResult filing, string destinationRoot, IReadOnlySet<string> reserved,
        HashSet<string> destinationOccupied)
    {
        for (var ordinal = 1; ordinal < int.MaxValue; ordinal++)
        {
            ExportName candidate = NameCandidate(filing, ordinal);
            // Upper-invariant keys match the form used by the reservation and occupied-name sets.
            string key = candidate.ResolvedBaseName.ToUpperInvariant();
            bool occupied = DestinationNameExists(
                destinationRoot,
                filing.LogicalFolders.Select(FileSystemExportAdapter.SanitizeSegment).ToList(),
                candidate.ResolvedBaseName);
            if (occupied)
            {
                // Recorded even when the candidate is also reserved, so the set reflects every
                // name found at the destination during the walk.
                destinationOccupied.Add(key);
            }
            if (!reserved.Contains(key) && !destinationOccupied.Contains(key))
            {
                return candidate;
            }
        }
        // Reached only after every ordinal up to int.MaxValue has been rejected.
        throw new IOException("No document name is available in the selected folder.");
    }

    /// <summary>
    /// Replays the preflight walk against the saved sets: it returns true only if the prepared name
    /// is the first free candidate. Example: with reserved {"A"} and prepared "A" plus the ordinal
    /// 2 suffix, ordinal 1 is occupied and ordinal 2 matches and is free, so it returns true. If
    /// "A" is no longer reserved, ordinal 1 is free but is not the prepared name, so it returns
    /// false.
    /// </summary>
    private static bool PreparedNameIsStillFirstAvailable(
        FilingResult filing, IReadOnlySet<string> reserved,
        IReadOnlySet<string> destinationOccupied, ExportName prepared)
    {
        for (var ordinal = 1; ordinal < int.MaxValue; ordinal++)
        {
            ExportName candidate = NameCandidate(filing, ordinal);
            string key = candidate.ResolvedBaseName.ToUpperInvariant();
            bool occupied = reserved.Contains(key) || destinationOccupied.Contains(key);
            // The match ignores case, like the reservation sets.
            if (candidate.ResolvedBaseName.Equals(
                prepared.ResolvedBaseName, StringComparison.OrdinalIgnoreCase))
            {
                return !occupied;
            }
            // A free candidate that comes before the prepared one means the prepared name is no
            // longer the first available.
            if (!occupied)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Ordinal 1 is the sanitized preferred base with no suffix; higher ordinals attach the
    /// ShortOrdinal suffix through AddDisambiguator and record the suffix on the name.
    /// </summary>
    private static ExportName NameCandidate(FilingResult filing, int ordinal)
    {
        string safeBase = FileSystemExportAdapter.SanitizeBaseName(filing.PreferredBaseName);
        if (ordinal == 1)
        {
            return new ExportName(
                filing.PreferredBaseName, safeBase, null, filing.LogicalFolders);
        }
        string suffix = ShortOrdinal(ordinal);
        return new ExportName(
            filing.PreferredBaseName, FileSystemExportAdapter.AddDisambiguator(safeBase, suffix),
            suffix, filing.LogicalFolders);
    }

    /// <summary>
    /// Sanitizes each folder segment, joins the segments with "/" and uppercases the result; for
    /// example, ["Tax", "Receipts"] becomes "TAX/RECEIPTS" when sanitizing leaves both segments
    /// unchanged.
    /// </summary>
    private static string ReservationFolderKey(IReadOnlyList<string> folders)
        => string.Join("/", folders.Select(FileSystemExportAdapter.SanitizeSegment)).ToUpperInvariant();

    /// <summary>
    /// Two tokens differ when the envelope or any hashed row differs, including a different number
    /// of rows. The result is a lowercase hex SHA-256 digest.
    /// </summary>
    private string ComputeFreezeStateToken(
        SqliteTransaction transaction, string jobId, string? batchId,
        FreezeStateEnvelope envelope)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Delivery health fields change with every attempt; reset them before hashing so the token
        // covers only the connection's configuration.
        DestinationConnection? destinationConnection = envelope.DestinationConnection;
        if (destinationConnection != null)
        {
            // UpdatedAt is pinned to CreatedAt so delivery attempts that touch the update time do
            // not change the token.
            envelope = envelope with
            {
                DestinationConnection = destinationConnection with
                {
                    LastSuccessAt = null,
                    LastFailureCode = null, LastFailureCategory = null, LastFailureMessage = null, LastFailureDetail = null,
                    UpdatedAt = destinationConnection.CreatedAt
                }
            };
        }
        // The envelope is hashed first, then each query's text and rows in a fixed order; changing
        // that order changes every token.
        AppendFreezeValue(hash, JsonSerializer.Serialize(envelope, _json));
        AppendFreezeRows(hash, transaction, "SELECT * FROM jobs WHERE job_id=$job ORDER BY rowid;",
            ("$job", jobId));
        AppendFreezeRows(hash, transaction,
            "SELECT * FROM job_document_types WHERE job_id=$job ORDER BY rowid;",
            ("$job", jobId));
        AppendFreezeRows(hash, transaction,
            "SELECT * FROM job_fields WHERE job_id=$job ORDER BY rowid;",
            ("$job", jobId));
        AppendFreezeRows(hash, transaction,
            "SELECT * FROM job_export_settings WHERE job_id=$job ORDER BY rowid;",
            ("$job", jobId));
        AppendFreezeRows(hash, transaction,
            "SELECT * FROM job_destination_bindings WHERE job_id=$job ORDER BY rowid;",
            ("$job", jobId));
        AppendFreezeRows(hash, transaction,
            "SELECT * FROM export_route_authorizations WHERE job_id=$job ORDER BY rowid;",
            ("$job", jobId));
        // The evidence revision counts only when the job has scalar recipe uses; otherwise the
        // query yields no rows.
        AppendFreezeRows(hash, transaction,
            "SELECT revision FROM suggestion_evidence_state WHERE job_id=$job AND EXISTS(SELECT 1 FROM scalar_recipe_uses WHERE job_id=$job);",
            ("$job", jobId));
        // Only these lesson columns are hashed, ordered by lesson id so the row order is stable.
        AppendFreezeRows(hash, transaction,
            "SELECT lesson_id,state,algorithm,field_contract,scope_key FROM scalar_recipe_lessons WHERE job_id=$job ORDER BY lesson_id;",
            ("$job", jobId));
        // Include the connection record only when the destination binding uses one.
        if (!string.IsNullOrWhiteSpace(envelope.DestinationBinding.ConnectionId))
        {
            // The column list leaves out the delivery health fields, which matches the reset
            // applied to the envelope above.
            AppendFreezeRows(hash, transaction,
                "SELECT connection_id,kind,display_name,base_url,server_instance_id,remote_connection_id,protocol_version,credential_reference,redacted_key_prefix,capability_json,created_at FROM destination_connections WHERE connection_id=$connection ORDER BY rowid;",
                ("$connection", envelope.DestinationBinding.ConnectionId));
        }
        // The batch's snapshot revision is part of the token; a missing revision row is treated as
        // corrupt data rather than hashed as empty.
        if (batchId != null)
        {
            using SqliteCommand command = transaction.Connection!.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT revision FROM export_batch_snapshot_revisions WHERE batch_id=$batch;";
            command.Parameters.AddWithValue("$batch", batchId);
            long revision = command.ExecuteScalar() is long value ? value
                : throw new InvalidDataException("The export snapshot revision is missing.");
            AppendFreezeValue(hash, revision.ToString(CultureInfo.InvariantCulture));
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes the SQL text before the rows, so equal values returned by different queries still
    /// produce different input. Uses the transaction's connection when there is one, otherwise the
    /// store connection.
    /// </summary>
    private void AppendFreezeRows(
        IncrementalHash hash, SqliteTransaction? transaction, string sql,
        params (string Name, object Value)[] parameters)
    {
        AppendFreezeValue(hash, sql);
        using SqliteCommand command = (transaction?.Connection ?? _connection).CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach ((string name, object value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The field count separates rows with different selected-column sets.
            AppendFreezeValue(hash, reader.FieldCount.ToString(CultureInfo.InvariantCulture));
            for (var index = 0; index < reader.FieldCount; index++)
            {
                // Type tags separate NULL, blobs, and results of same-typed columns from one another.
                object columnValue = reader.GetValue(index);
                // Tags each value before its content; for example, an INTEGER column returned as
                // Int64 42 is hashed as "System.Int64" followed by "42".
                switch (columnValue)
                {
                    case DBNull:
                        AppendFreezeValue(hash, "null");
                        break;
                    case byte[] bytes:
                        AppendFreezeValue(hash, "blob");
                        AppendFreezeBytes(hash, bytes);
                        break;
                    case double value:
                        // Round-trip format keeps the persisted REAL value exact.
                        AppendFreezeValue(hash, "real");
                        AppendFreezeValue(hash, value.ToString("R", CultureInfo.InvariantCulture));
                        break;
                    case float value:
                        AppendFreezeValue(hash, "real");
                        AppendFreezeValue(hash, value.ToString("R", CultureInfo.InvariantCulture));
                        break;
                    default:
                        AppendFreezeValue(hash, columnValue.GetType().FullName ?? "value");
                        AppendFreezeValue(hash, Convert.ToString(
                            columnValue, CultureInfo.InvariantCulture) ?? string.Empty);
                        break;
                }
            }
        }
    }

    private static void AppendFreezeValue(IncrementalHash hash, string value)
        => AppendFreezeBytes(hash, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// BitConverter writes a 4-byte length in the machine's byte order. Example: "ab","c" is hashed
    /// as 2,"ab",1,"c" and "a","bc" as 1,"a",2,"bc", so the two inputs differ.
    /// </summary>
    private static void AppendFreezeBytes(IncrementalHash hash, byte[] bytes)
    {
        // Length-prefix every value so adjacent values cannot run into one another.
        byte[] length = BitConverter.GetBytes(bytes.Length);
        hash.AppendData(length);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Compares the pinned files with the lengths and hashes proved earlier, position by position.
    /// On Windows only the lengths are compared; elsewhere each file is rehashed from the start and
    /// compared ignoring case.
    /// </summary>
    private static bool PinnedPagesUnchanged(IReadOnlyList<FileStream> pins, IReadOnlyList<(long Length, string Hash)> proved)
    {
        if (pins.Count != proved.Count)
        {
            return false;
        }
        for (var index = 0; index < pins.Count; index++)
        {
            FileStream pin = pins[index];
            if (pin.Length != proved[index].Length)
            {
                return false;
            }
            if (!OperatingSystem.IsWindows())
            {
                // Rewinds before hashing, because earlier reads may have moved the position; after
                // hashing the stream is left at its end.
                pin.Position = 0;
                if (!Convert.ToHexString(SHA256.HashData(pin)).ToLowerInvariant()
                    .Equals(proved[index].Hash, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the batch's start time, or its completion time when no start is stored. It returns
    /// null when the row is missing, the value is not text, or the text does not parse.
    /// </summary>
    private static DateTimeOffset? BatchReceivedAt(
        SqliteTransaction transaction, string jobId, string batchId)
    {
        using SqliteCommand command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COALESCE(started_at, completed_at) FROM batches WHERE job_id=$job AND batch_id=$batch;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        return command.ExecuteScalar() is string value
            && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out DateTimeOffset timestamp)
                ? timestamp
                : null;
    }

    /// <summary>
    /// Runs its checks in a fixed order and returns at the first one that blocks. The result
    /// carries the resolved type, the possibly adjusted document, a filing when one was computed,
    /// and blocker messages. Only the last return and the content-central recovery path give a
    /// filing with no blockers; an exceptions assessment is built elsewhere.
    /// </summary>
    private LocalExportDocumentAssessment AssessLocalExportEligibility(
        SqliteTransaction transaction, JobDefinition job,
        ExportJobSettings settings, JobDestinationBinding destinationBinding, string trigger,
        string batchId, DocumentResult document, bool returnedForReview,
        IReadOnlyList<ExportRouteAuthorization> authorizations,
        IReadOnlyDictionary<string, DocumentConfirmationProof> confirmationProofs,
        IReadOnlyList<(string DocumentId, long StartedAtTicks)> durableStarts)
    {
        if (returnedForReview)
        {
            return new LocalExportDocumentAssessment(
                null, document, null, ["Review and confirm this document before exporting it again."]);
        }
        // Manual exports skip the first-look hold; other triggers check whether new rules released
        // this document.
        if (trigger != "manual"
            && HoldsForFirstLook(trigger, ReleasedByNewRulesDocumentIds(transaction, batchId).Contains(document.Id)))
        {
            return new LocalExportDocumentAssessment(
                null, document, null, [ReleasedByNewRulesBlocker]);
        }
        bool confirmedAsWhole = DocumentWasConfirmedAsWhole(
            transaction, job, batchId, document, confirmationProofs);
        // Only the continuous trigger can leave evidence open; it counts as closed once the
        // document is confirmed as a whole, its source is complete, or a durable later boundary
        // exists.
        bool startOrGlobalEvidenceClosed = trigger != "continuous"
            || confirmedAsWhole || document.SourceComplete
            || HasDurableFollowingBoundary(durableStarts, document);
        DocumentExceptionRoute? exceptions = StoredExceptionsRoute(job, document);
        // A stored exception route skips type, filing and readiness checks, but only once the
        // evidence is closed.
        if (exceptions != null)
        {
            return startOrGlobalEvidenceClosed
                ? ExceptionsAssessment(transaction, job, settings, batchId, document, exceptions)
                : new LocalExportDocumentAssessment(
                    null, document, null, ["The document is not closed yet."]);
        }
        // A document that starts on page 1 is assessed as is; any other document gets
        // WithVerifiedOpening only when its first page's boundary was verified.
        bool document1Start = document.Pages.FirstOrDefault()?.Number == 1;
        DocumentResult assessedDocument = document1Start
            || !BoundaryWasVerified(
                transaction, job.Id, batchId, document.Pages.FirstOrDefault()?.Number) ? document
            : WithVerifiedOpening(document);
        JobDocumentTypeDefinition? documentType = TypeOf(job, document);
        assessedDocument = ReadTypedDatesAsSaved(assessedDocument, documentType);
        // A host filing use, when set, replaces the one derived from the job settings.
        IReadOnlyList<FilingPlanEvaluator.UnsettledFilingValue> unsettledFilingValues =
            (_hostFilingUse != null ? HostFilingUse(_hostFilingUse, job) : JobFilingUse.From(settings, job))
                .Unsettled(documentType, assessedDocument, confirmedAsWhole);
        // Unsettled filing values block unless the review policy releases this document without a
        // person.
        if (unsettledFilingValues.Count > 0 &&
            job.ReviewPolicy?.ReleasesWithoutPerson(assessedDocument) != true)
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, null,
                [.. unsettledFilingValues.Select(item => item.Blocker)]);
        }
        ExportReadiness readiness = ExportReadinessEvaluator.Evaluate(
            job, documentType, assessedDocument, document1Start,
            startOrGlobalEvidenceClosed, authorizations, confirmedAsWhole);
        if (!readiness.Eligible)
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, null, readiness.Blockers);
        }
        // Readiness exceptions are kept on the document so later steps can extend them.
        if (readiness.Exceptions is { Count: > 0 })
        {
            assessedDocument = assessedDocument with { ExportExceptions = readiness.Exceptions };
        }
        if (documentType == null)
        {
            return new LocalExportDocumentAssessment(
                null, assessedDocument, null, ["The document type is not resolved in this job."]);
        }
        ExportResolvedRoute resolvedRoute = settings.RouteFor(documentType.Id);
        // A non-job route that files by name needs a target: a cloud destination id for cloud
        // routes and a destination root for the others.
        if (!resolvedRoute.IsJobRoute && resolvedRoute.FilesByName
            && string.IsNullOrWhiteSpace(resolvedRoute.Kind == "cloud"
                ? resolvedRoute.CloudDestinationId : resolvedRoute.DestinationRoot))
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, null,
                [RouteFolderMissingBlocker(documentType.Name, resolvedRoute.Kind)]);
        }
        if (resolvedRoute.Kind == "content-central"
            && destinationBinding.DestinationKind != "content-central")
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, null,
                [ContentCentralNotConnectedBlocker(documentType.Name)]);
        }
        IReadOnlyList<string> contentCentralBlockers = resolvedRoute.Kind == "content-central"
            ? ValidateContentCentralValues(destinationBinding, documentType, assessedDocument)
            : [];
        // On autopilot, content-central refusals go to exceptions instead of blocking: a single
        // unmatched-type blocker becomes "type-not-matched", and any other set becomes
        // "value-refused" with the messages joined by spaces.
        if (contentCentralBlockers.Count > 0
            && RoutesToExceptions(job))
        {
            DocumentExceptionRoute route = contentCentralBlockers is [var exact]
                && exact == UnmatchedTypeBlocker(documentType.Name)
                ? ExceptionReasons.Route("type-not-matched", null)
                : ExceptionReasons.Route("value-refused", string.Join(" ", contentCentralBlockers));
            return ExceptionsAssessment(transaction, job, settings, batchId, assessedDocument, route);
        }
        if (contentCentralBlockers.Count > 0)
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, null, contentCentralBlockers);
        }
        // Content-central documents get their filing from ContentCentralRecoveryFiling, not from
        // the filing plan.
        if (resolvedRoute.Kind == "content-central")
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument,
                ContentCentralRecoveryFiling(documentType, assessedDocument), []);
        }
        IReadOnlyList<string> evaluatorStandIns = settings.FilingPlan == null
            ? []
            : FilingPlanEvaluator.StandInsUsed(
                settings.FilingPlan, job.DateOrder, documentType, assessedDocument);
        if (unsettledFilingValues.Count > 0 || evaluatorStandIns.Count > 0)
        {
            assessedDocument = assessedDocument with
            {
                ExportExceptions = [
                    .. (assessedDocument.ExportExceptions ?? [])
                        .Concat(unsettledFilingValues.Select(item => item.Exception))
                        .Concat(evaluatorStandIns)
                        .Distinct(StringComparer.Ordinal),
                ]
            };
        }
        if (settings.FilingPlan == null)
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, null,
                ["This job has no file naming yet. Set it up in Export."]);
        }
        // The batch receipt time is passed in, and may be null.
        FilingResult filing = FilingPlanEvaluator.Evaluate(
            settings.FilingPlan, job, documentType, assessedDocument,
            BatchReceivedAt(transaction, job.Id, batchId));
        // An invalid filing is still returned together with its diagnostic messages as blockers.
        if (!filing.Valid)
        {
            return new LocalExportDocumentAssessment(
                documentType, assessedDocument, filing,
                [.. filing.Diagnostics.Select(item => item.Message)]);
        }
        return new LocalExportDocumentAssessment(
            documentType, assessedDocument, filing, []);
    }

    /// <summary>
    /// A job routes to exceptions when its review policy runs on autopilot.
    /// </summary>
    internal static bool RoutesToExceptions(JobDefinition job)
        => job.ReviewPolicy?.OnAutopilot() == true;

    /// <summary>
    /// The document's stored exception route, when the job routes to exceptions.
    /// </summary>
    private static DocumentExceptionRoute? StoredExceptionsRoute(JobDefinition job, DocumentResult document)
        => RoutesToExceptions(job) ? document.ExceptionRoute : null;

    internal static string NoExceptionsFolderBlocker
        => $"This job has no folder yet for the documents {EngineText.ProductName} can't file. Open Export to see it.";
}
