using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>A stamp's event id, job, batch, document, and the two fractions it links.</summary>
    internal sealed record ConfirmationOnRecord(
        string EventId,
        string JobId,
        string BatchId,
        string DocumentId,
        string Original,
        string Effective);

    // The latest confirmation of each document that no later withdrawal
    // took back, in the order they were made. Within one transaction a
    // later withdrawal the same transaction wrote must be seen, so the
    // reader runs on that transaction when one is given.
    private static List<ConfirmationOnRecord> ConfirmationsOnRecord(
        SqliteConnection connection, SqliteTransaction? transaction, string? jobId)
    {
        var latest = new Dictionary<(string JobId, string BatchId, string DocumentId), ConfirmationOnRecord?>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT events.event_id, events.job_id, events.batch_id, events.target_id, events.metadata_json,
                   rebases.derivation_version, rebases.original_fingerprint, rebases.settled_fingerprint
            FROM correction_events events
            LEFT JOIN confirmation_review_rebases rebases
              ON rebases.event_id=events.event_id AND rebases.job_id=events.job_id
              AND rebases.batch_id=events.batch_id AND rebases.document_id=events.target_id
            WHERE events.kind = $kind AND ($job IS NULL OR events.job_id = $job)
              AND NOT EXISTS (SELECT 1 FROM correction_events withdrawal
                WHERE withdrawal.job_id=events.job_id AND withdrawal.batch_id=events.batch_id
                  AND withdrawal.target_id=events.target_id AND withdrawal.kind='confirmation-withdrawn'
                  AND withdrawal.rowid>events.rowid)
            ORDER BY events.occurred_at, events.event_id;
            """;
        command.Parameters.AddWithValue("$kind", "document-confirmed");
        command.Parameters.AddWithValue("$job", jobId ?? (object)DBNull.Value);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var metadataText = reader.IsDBNull(4) ? null : reader.GetString(4);
            var effective = EffectiveConfirmationFingerprint(
                metadataText,
                reader.IsDBNull(5) ? null : reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7));
            var original = ReadJsonString(metadataText, "confirmedDocumentFingerprint");
            var key = (reader.GetString(1), reader.GetString(2), reader.GetString(3));
            // A confirmation whose metadata lacks the original fingerprint, or whose effective
            // fingerprint cannot be derived, counts as no confirmation for that document.
            var confirmation = effective is null || original is null
                ? null
                : new ConfirmationOnRecord(
                    reader.GetString(0), key.Item1, key.Item2, key.Item3, original, effective);
            // A null entry is still stored so that a later row for the same document replaces an
            // earlier usable confirmation. Dropping the null would leave the older confirmation
            // standing as if it were the latest.
            latest[key] = confirmation;
        }
        // The dictionary keeps the position where a key was first added, so a document confirmed
        // again keeps the place of its first confirmation while taking the latest values.
        return latest.Values.OfType<ConfirmationOnRecord>().ToList();
    }

    // The fingerprint the document's latest confirmation on record stands for; null when it has
    // none, or when that confirmation was withdrawn or cannot be derived.
    private string? ReadDocumentConfirmationFingerprint(
        SqliteTransaction transaction, string jobId, string batchId, string documentId) =>
        ConfirmationsOnRecord(transaction.Connection!, transaction, jobId)
            .LastOrDefault(confirmation => confirmation.BatchId == batchId && confirmation.DocumentId == documentId)
            ?.Effective;

    // A document counts as confirmed as a whole only while its latest confirmation on record is
    // sealed by the proof measured for it, and the proof still matches the document and its pages.
    private bool DocumentWasConfirmedAsWhole(SqliteTransaction transaction, JobDefinition job, string batchId,
        DocumentResult document, IReadOnlyDictionary<string, DocumentConfirmationProof> proofs) =>
        document.ConfirmedAsWhole
        && proofs.TryGetValue(document.Id, out var proof)
        && proof.Seals(ReadDocumentConfirmationFingerprint(transaction, job.Id, batchId, document.Id))
        && proof.Matches(job, document, _json);

    // The page picture files of the document, in page order, with their
    // sizes and hashes, each read where locate says it lies.
    // Any page without a path or whose file cannot be read refuses the
    // whole list.
    private static List<DocumentConfirmationPageAsset>? PageAssetsAt(
        DocumentResult document, Func<string, string> locate)
    {
        var assets = new List<DocumentConfirmationPageAsset>(document.Pages.Count);
        foreach (var page in document.Pages.OrderBy(page => page.Number))
        {
            if (string.IsNullOrWhiteSpace(page.PreviewPath))
                return null;
            try
            {
                // Each page file is capped at 512 MiB, which is 536,870,912 bytes. A larger file
                // surfaces as one of the caught exceptions and refuses the whole list.
                using var file = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(locate(page.PreviewPath), 512L * 1_048_576);
                assets.Add(new DocumentConfirmationPageAsset(
                    page.Number,
                    file.Length,
                    Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or InvalidDataException)
            {
                return null;
            }
        }
        return assets;
    }

    // The fingerprint the document has in the meaning form, when the
    // sealed fingerprint matches the document in that form or in one of
    // the earlier forms. Null when it matches none of them, or when the
    // meaning form cannot be computed.
    private string? VerifiedPathFreeSeal(
        string sealedFingerprint, JobDefinition job, DocumentResult asSealed,
        IReadOnlyList<DocumentConfirmationPageAsset> assets)
    {
        // Without a meaning-form fingerprint there is nothing to upgrade to, so no earlier form is
        // tried.
        if (!TryComputeDocumentConfirmationFingerprint(job, asSealed, assets, _json, out var settled,
                ConfirmationSealForm.Meaning))
        {
            return null;
        }
        if (SameConfirmationFingerprint(sealedFingerprint, settled))
            return settled;
        // A seal that matches the document in any earlier form gives the
        // meaning form as its answer.
        foreach (var form in new[] { ConfirmationSealForm.PathFree, ConfirmationSealForm.WithPaths })
        {
            if (TryComputeDocumentConfirmationFingerprint(job, asSealed, assets, _json, out var earlier, form)
                && SameConfirmationFingerprint(sealedFingerprint, earlier))
                return settled;
        }
        return null;
    }

    // Run as a job is saved: each standing seal of the job in an earlier
    // form, whose document verifies against its picture files and the
    // job as saved, is rewritten in the meaning form. Seals that did not
    // verify or already are in that form are remembered for the running
    // store and not weighed again.
    private void UpgradeLegacySealsBeforeJobSave(SqliteTransaction transaction, JobDefinition current)
    {
        var earlier = LegacySealEvents(transaction, current);
        // Event ids already found to be in the meaning form or unverifiable during this run of the
        // store are never weighed again. A save that leaves nothing new to weigh returns before
        // reading any document.
        lock (_sealsInMeaningFormOrUnverifiable) earlier.ExceptWith(_sealsInMeaningFormOrUnverifiable);
        if (earlier.Count == 0)
            return;
        var upgraded = 0;
        var unchanged = 0;
        foreach (var confirmation in ConfirmationsOnRecord(_connection, transaction, current.Id))
        {
            if (!earlier.Contains(confirmation.EventId))
                continue;
            string? settled = null;
            var storedText = StoredDocumentJson(_connection, transaction, confirmation);
            if (storedText is not null
                && JsonSerializer.Deserialize<DocumentResult>(storedText, _json) is { } asSealed
                && PageAssetsAt(asSealed, locate: path => path) is { } assets
                && VerifiedPathFreeSeal(confirmation.Effective, current, asSealed, assets) is { } pathFree)
            {
                settled = pathFree;
            }
            // A seal that verifies and already equals its meaning form is not rewritten. It is
            // remembered just like one that failed, and it is not counted as unchanged.
            if (settled is not null && !SameConfirmationFingerprint(confirmation.Effective, settled))
            {
                WriteUpgradedSeal(transaction, confirmation, settled);
                upgraded++;
            }
            else
            {
                if (settled is null)
                    unchanged++;
                lock (_sealsInMeaningFormOrUnverifiable)
                    _sealsInMeaningFormOrUnverifiable.Add(confirmation.EventId);
            }
        }
        if (upgraded + unchanged > 0)
        {
            EngineLog.Write(
                $"Confirmation seals before a job save: {upgraded} upgraded to the meaning form, " +
                $"{unchanged} did not verify and stay as they were.");
        }
    }

    // The seals of a job a save may still upgrade: sealed in a form older
    // than the meaning form or already rebased, and either rebased, sealed
    // under no recorded job schema version, or under the job's current one.
    private static HashSet<string> LegacySealEvents(SqliteTransaction transaction, JobDefinition current)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT events.event_id
            FROM correction_events events
            LEFT JOIN confirmation_review_rebases rebases
              ON rebases.event_id=events.event_id AND rebases.job_id=events.job_id
              AND rebases.batch_id=events.batch_id AND rebases.document_id=events.target_id
            WHERE events.job_id=$job AND events.kind=$kind
              AND (COALESCE(json_extract(events.metadata_json,'$.confirmationSchemaVersion'), 0) < $meaning
                OR rebases.derivation_version IS NOT NULL)
              AND (rebases.derivation_version IS NOT NULL
                OR json_extract(events.metadata_json,'$.confirmedJobSchemaVersion') IS NULL
                OR json_extract(events.metadata_json,'$.confirmedJobSchemaVersion') = $version);
            """;
        command.Parameters.AddWithValue("$job", current.Id);
        command.Parameters.AddWithValue("$kind", "document-confirmed");
        // Forms numbered below 2 are older than the meaning form. A seal that has already been
        // rebased is picked up again whatever its number, so its settled fingerprint can be
        // recomputed against the job as saved.
        command.Parameters.AddWithValue("$meaning", 2);
        command.Parameters.AddWithValue("$version", current.SchemaVersion);
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    private void WriteUpgradedSeal(
        SqliteTransaction transaction,
        ConfirmationOnRecord confirmation,
        string pathFree)
    {
        using var command = transaction.Connection!.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO confirmation_review_rebases(
                event_id,job_id,batch_id,document_id,derivation_version,original_fingerprint,settled_fingerprint,created_at)
            VALUES($event,$job,$batch,$document,$version,$original,$settled,$at)
            ON CONFLICT(event_id) DO UPDATE SET settled_fingerprint=excluded.settled_fingerprint, created_at=excluded.created_at;
            """;
        command.Parameters.AddWithValue("$event", confirmation.EventId);
        command.Parameters.AddWithValue("$job", confirmation.JobId);
        command.Parameters.AddWithValue("$batch", confirmation.BatchId);
        command.Parameters.AddWithValue("$document", confirmation.DocumentId);
        // Derivation version 1 is written for every rebase, whatever form the seal was verified
        // in.
        command.Parameters.AddWithValue("$version", 1);
        command.Parameters.AddWithValue("$original", confirmation.Original);
        command.Parameters.AddWithValue("$settled", pathFree);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    // The text document_json holds now for the confirmed document, or
    // null when it is gone.
    private static string? StoredDocumentJson(
        SqliteConnection connection, SqliteTransaction transaction, ConfirmationOnRecord confirmation)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT document_json FROM batch_documents WHERE job_id=$job AND batch_id=$batch AND document_id=$document;";
        command.Parameters.AddWithValue("$job", confirmation.JobId);
        command.Parameters.AddWithValue("$batch", confirmation.BatchId);
        command.Parameters.AddWithValue("$document", confirmation.DocumentId);
        // The "as string" cast turns a missing row or a NULL column into null, which callers treat
        // as a document that is gone.
        return command.ExecuteScalar() as string;
    }

    // Run before a move of the data root: every standing confirmation
    // whose seal no longer matches its document in the meaning form, with
    // the picture files read at their addresses after the move, gets the
    // meaning form recorded when its seal verifies in an earlier form.
    // Documents that cannot be read or do not verify are left as they are.
    private void UpgradeSealsBeforeMove(
        SqliteTransaction transaction,
        IReadOnlyList<string> earlier,
        string to)
    {
        var replacements = DocumentStore.PathReplacements(earlier, to);
        var jobs = new Dictionary<string, JobDefinition?>(StringComparer.Ordinal);
        var upgraded = 0;
        var unmatchable = 0;
        foreach (var confirmation in ConfirmationsOnRecord(_connection, transaction, null))
        {
            // Each job is read once per move. A missing job is cached as null, and all of its
            // confirmations then count as unmatchable.
            if (!jobs.TryGetValue(confirmation.JobId, out var job))
                jobs[confirmation.JobId] = job = ReadJob(transaction, confirmation.JobId);
            if (job is null || StoredDocumentJson(_connection, transaction, confirmation) is not { } storedText
                || JsonSerializer.Deserialize<DocumentResult>(storedText, _json) is not { } asSealed
                || PageAssetsAt(asSealed, locate: path => MoveStoredPaths(path, replacements)) is not { } assets)
            {
                unmatchable++;
                continue;
            }
            // A seal that already matches the meaning form needs no record and is counted as
            // neither upgraded nor unmatchable.
            if (TryComputeDocumentConfirmationFingerprint(
                    job, asSealed, assets, _json, out var atTheOldAddress, ConfirmationSealForm.Meaning)
                && SameConfirmationFingerprint(confirmation.Effective, atTheOldAddress))
            {
                continue;
            }
            if (VerifiedPathFreeSeal(confirmation.Effective, job, asSealed, assets) is not { } pathFree)
            {
                unmatchable++;
                continue;
            }
            WriteUpgradedSeal(transaction, confirmation, pathFree);
            upgraded++;
        }
        if (upgraded + unmatchable > 0)
        {
            EngineLog.Write(
                $"Confirmation seals in the data root move: {upgraded} upgraded, " +
                $"{unmatchable} did not verify and stay as they were.");
        }
    }

    public MovedConfirmationRecovery RecoverMovedConfirmations(string jobId, string oldRoot, bool apply)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        if (string.IsNullOrWhiteSpace(oldRoot) || !Path.IsPathFullyQualified(oldRoot))
            throw new InvalidDataException("Give the data root the store was moved from, as a full path.");
        var oldFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(oldRoot));
        var currentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataRoot));
        if (SameStoreFolder(oldFull, currentFull))
            throw new InvalidDataException("That is where the store is now, not where it was moved from.");
        // The mapping runs from the current root back to the old one. It is applied to the stored
        // text, so the document is fingerprinted with the paths it had when it was sealed, while
        // the page files are still read where they lie now.
        var replacements = PathReplacements([currentFull], oldFull);
        JobDefinition job;
        List<ConfirmationOnRecord> onRecord;
        using (var guard = Enter())
        {
            job = ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
            onRecord = ConfirmationsOnRecord(_connection, null, jobId);
        }
        var replaced = 0;
        var unverifiable = 0;
        var repaired = new List<(ConfirmationOnRecord Item, string StoredText, string Seal)>();
        // All stored texts are read in one snapshot, so they line up index for index with
        // onRecord.
        var storedTexts = this.ReadSnapshot((connection, transaction) => onRecord
            .Select(item => StoredDocumentJson(connection, transaction, item)).ToList());
        for (var index = 0; index < onRecord.Count; index++)
        {
            var item = onRecord[index];
            var storedText = storedTexts[index];
            if (storedText is null || JsonSerializer.Deserialize<DocumentResult>(storedText, _json) is not { } asSealed)
            {
                unverifiable++;
                continue;
            }
            // A document already confirmed as a whole is counted as replaced and not checked
            // again.
            if (asSealed.ConfirmedAsWhole)
            {
                replaced++;
                continue;
            }
            // The files are read at the paths the stored text gives now, that is, in the current
            // root.
            if (PageAssetsAt(asSealed, locate: path => path) is not { } locatedAssets)
            {
                unverifiable++;
                continue;
            }
            if (MoveStoredPaths(storedText, replacements) is not { } settledText
                || JsonSerializer.Deserialize<DocumentResult>(settledText, _json) is not { } asSettled
                || VerifiedPathFreeSeal(item.Effective, job, asSettled, locatedAssets) is not { } settled)
            {
                unverifiable++;
                continue;
            }
            repaired.Add((item, storedText, settled));
        }
        // Without apply this is a dry run. Nothing is written, and rewritten stays 0 while the
        // other counts are still reported.
        var rewritten = 0;
        if (apply)
        {
            foreach (var batchGroup in repaired.GroupBy(item => item.Item.BatchId))
            {
                // Each transaction takes at most 100 documents of one batch, which keeps every
                // write short.
                foreach (var slice in batchGroup.Chunk(100))
                {
                    rewritten += ConfirmAgain(jobId, batchGroup.Key, slice);
                }
            }
        }
        return new(onRecord.Count, replaced, repaired.Count, rewritten, unverifiable);
    }

    // Records the settled seals of one slice of a batch and saves its
    // documents as confirmed as a whole, for those whose stored text and
    // confirmation still stand as they were read; returns how many.
    private int ConfirmAgain(
        string jobId,
        string batchId,
        IReadOnlyList<(ConfirmationOnRecord Item, string StoredText, string Seal)> slice)
    {
        HashSet<string> ids;
        List<(ConfirmationOnRecord Item, string StoredText, string Seal)> confirmed;
        using (var guard = EnterWarmed(jobId, [batchId], () => Enter()))
        using (var transaction = _connection.BeginTransaction(deferred: false))
        {
            // The checks run again inside the write transaction. A document whose text changed, or
            // whose confirmation was withdrawn or replaced since the read outside the guard, is
            // skipped rather than overwritten.
            confirmed = [.. slice.Where(item =>
                StoredDocumentJson(_connection, transaction, item.Item) == item.StoredText
                && ConfirmationsOnRecord(_connection, transaction, jobId)
                    .Any(current => current.EventId == item.Item.EventId))];
            if (confirmed.Count == 0)
                return 0;
            ids = [.. confirmed.Select(item => item.Item.DocumentId)];
            // When the batch read reports a failure, every document outside this slice is passed
            // as protected, so the save leaves them as stored.
            var existing = ReadBatchForCorrections(transaction, jobId, batchId, ids, out var failed, out _)
                ?? throw new InvalidDataException("That batch no longer exists.");
            // Seals are recorded in the same transaction as the batch save. Either both are
            // committed or neither is.
            foreach (var item in confirmed)
                WriteUpgradedSeal(transaction, item.Item, item.Seal);
            var updated = existing with
            {
                Documents = [.. existing.Documents.Select(document => ids.Contains(document.Id)
                    ? document with { ConfirmedAsWhole = true } : document)],
            };
            SaveBatch(
                transaction, jobId, updated, ids,
                skeletonDocumentIds: failed ? [.. existing.Documents.Where(item => !ids.Contains(item.Id)).Select(item => item.Id)] : null);
            transaction.Commit();
            return confirmed.Count;
        }
    }

    // The shape-cut verdicts of a job, read under the store's guard.
    public IReadOnlyList<ShapeCutVerdict> ShapeCutVerdicts(string jobId)
        => ShapeCutVerdicts(jobId, null);

    internal IReadOnlyList<ShapeCutVerdict> ShapeCutVerdicts(string jobId, SqliteTransaction? transaction)
    {
        using var guard = Enter();
        // When a transaction is given, the job is read on that transaction, so a job written
        // earlier in it is seen.
        return ShapeCutVerdictsOn(_connection, transaction, jobId, () => ReadJob(transaction, jobId));
    }
}
