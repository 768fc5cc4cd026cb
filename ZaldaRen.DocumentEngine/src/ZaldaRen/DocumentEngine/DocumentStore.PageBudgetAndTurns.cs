/*
 * Keeps per-job reader comparisons, the page budget, page turns and the document-start pattern for
 * the document store. Reader comparisons are built from answer-ledger rows plus counts carried in
 * from a learned template, and each is cached per job under a revision string. The page budget is
 * one upserted row with a clock floor. A page turn is saved as a "page-turned" correction event
 * whose metadata operationId acts as its receipt, and the page-turn readers later replay those
 * events. Writes go through _connection under Enter(), while the page-turn readers use a
 * per-thread read lane under EnterRead(); the _readerComparisons cache is shared and locked.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

using System.Collections.Concurrent;

internal sealed partial class DocumentStore : IDisposable
{
    internal static int ReadLaneCount { get; set; }

    /// <summary>
    /// Resolved again on every access rather than stored, so the connection used is whichever lane
    /// ThreadLane() picks for the calling thread at that moment.
    /// </summary>
    private SqliteConnection _readConnection => _readLanes[ThreadLane()].Connection;

    /// <summary>
    /// Returns the cached comparison when its revision string still matches, and otherwise rebuilds
    /// it from ledger rows that have a ReaderPair and from the inherited counts.
    /// </summary>
    internal ReaderComparison ReaderComparisonFor(SqliteTransaction? transaction, JobDefinition? job)
    {
        // With no job there is nothing to compare, so the shared empty comparison is returned and
        // nothing is cached.
        if (job is null)
        {
            return ReaderComparison.Empty;
        }

        var carried = InheritedReaderComparisons(transaction, job.Id);
        var scan = AnswerLedgerParts(transaction, job);
        // The revision changes with the schema version, the ledger scan revision, or the number
        // and document total of the carried counts. For example, schema 4, scan revision r17 and
        // carried rows of 10 and 5 documents give "4/r17/2:15".
        var revision = $"{job.SchemaVersion}/{scan.Revision}/{carried.Count}:{carried.Sum(count => count.Documents)}";
        // The dictionary is shared across threads, so it is only touched under this lock. The
        // build below runs outside the lock: two callers that miss together both build, and the
        // later store replaces the earlier one.
        lock (_readerComparisons)
        {
            if (_readerComparisons.TryGetValue(job.Id, out var retained) && retained.Revision == revision)
            {
                return retained.Comparison;
            }
        }

        // The answer ledger carries the value because one value travels in it from
        // uploads through later fixes without another look at any file. A retired
        // document record must still count: otherwise a comparison built from
        // retired stock differs from one built after resetting the same batch.
        var comparison = ReaderComparison.Build(scan.Parts.Values.SelectMany(part => part.Rows)
            .Where(row => row.ReaderPair is not null).Select(row => row.ReaderPair!), carried);
        lock (_readerComparisons)
        {
            // Stores the revision next to the comparison so the next call can reuse it until any
            // part of the revision moves.
            _readerComparisons[job.Id] = (revision, comparison);
        }

        return comparison;
    }

    /// <summary>
    /// Takes the store guard and passes no transaction, so the job and ledger reads run outside any
    /// caller's transaction.
    /// </summary>
    internal IReadOnlySet<string> LayoutReaderFieldsFor(string jobId, string documentType)
    {
        using var guard = Enter();
        return ReaderComparisonFor(null, ReadJob(jobId)).LayoutReaderFields(documentType);
    }

    /// <summary>
    /// Gives null when there is no learned template or it has no comparisons, which
    /// WriteInheritedReaderComparisons treats the same as an empty list.
    /// </summary>
    private static List<ReaderComparison.Count>? ReaderComparisonsCarried(JobTemplateLearned? learned) =>
        learned?.ReaderComparisons?.Select(item => new ReaderComparison.Count(
            item.DocumentType, item.Field, item.Documents, item.HeavyRight, item.HeavyWrong,
            item.LayoutRight, item.LayoutWrong, item.LayoutOnlyRight, item.HeavyOnlyRight)).ToList();

    /// <summary>
    /// Reads every carried count stored for the job. The column order matches the positional
    /// arguments of ReaderComparison.Count.
    /// </summary>
    private List<ReaderComparison.Count> InheritedReaderComparisons(SqliteTransaction? transaction, string jobId)
    {
        var comparisons = new List<ReaderComparison.Count>();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT document_type, field_name, documents, heavy_right, heavy_wrong, layout_right, layout_wrong,
                   layout_only_right, heavy_only_right
            FROM inherited_reader_comparisons WHERE job_id = $j;
            """;
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            comparisons.Add(new ReaderComparison.Count(reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5),
                reader.GetInt32(6), reader.GetInt32(7), reader.GetInt32(8)));
        }

        return comparisons;
    }

    /// <summary>
    /// Returns how many carried counts were written. A null or empty list returns 0 before any
    /// transaction opens.
    /// </summary>
    private int WriteInheritedReaderComparisons(string jobId, JobDefinition saved,
        IReadOnlyList<ReaderComparison.Count>? carried)
    {
        if (carried is null || carried.Count == 0)
        {
            return 0;
        }

        var written = 0;
        // An immediate (non-deferred) transaction takes the write lock up front. If any insert
        // throws, the transaction is disposed without Commit and none of the rows stay.
        using var transaction = _connection.BeginTransaction(deferred: false);
        foreach (var count in carried.Where(count => count.Valid))
        {
            // A field the new job no longer reads has no reader audit to protect.
            var type = saved.DocumentTypes.FirstOrDefault(item =>
                item.Name.Equals(count.DocumentType, StringComparison.OrdinalIgnoreCase));
            var field = type?.Fields.FirstOrDefault(item =>
                item.Name.Equals(count.Field, StringComparison.OrdinalIgnoreCase));
            if (type is null || field is null)
            {
                continue;
            }

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // A second carry into the same job, type and field adds to the existing counts rather
            // than replacing them. For example, 10 stored documents plus 4 carried gives 14.
            command.CommandText =
                """
                INSERT INTO inherited_reader_comparisons(job_id, document_type, field_name, documents, heavy_right, heavy_wrong,
                    layout_right, layout_wrong, layout_only_right, heavy_only_right)
                VALUES ($j, $t, $f, $n, $hr, $hw, $lr, $lw, $lo, $ho)
                ON CONFLICT(job_id, document_type, field_name) DO UPDATE SET
                    documents = documents + excluded.documents, heavy_right = heavy_right + excluded.heavy_right,
                    heavy_wrong = heavy_wrong + excluded.heavy_wrong, layout_right = layout_right + excluded.layout_right,
                    layout_wrong = layout_wrong + excluded.layout_wrong, layout_only_right = layout_only_right + excluded.layout_only_right,
                    heavy_only_right = heavy_only_right + excluded.heavy_only_right;
                """;
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$t", type.Name);
            command.Parameters.AddWithValue("$f", field.Name);
            command.Parameters.AddWithValue("$n", count.Documents);
            command.Parameters.AddWithValue("$hr", count.HeavyRight);
            command.Parameters.AddWithValue("$hw", count.HeavyWrong);
            command.Parameters.AddWithValue("$lr", count.LayoutRight);
            command.Parameters.AddWithValue("$lw", count.LayoutWrong);
            command.Parameters.AddWithValue("$lo", count.LayoutOnlyRight);
            command.Parameters.AddWithValue("$ho", count.HeavyOnlyRight);
            command.ExecuteNonQuery();
            written++;
        }

        transaction.Commit();
        return written;
    }

    private void EnsureTableRuleSchemaOnce()
    {
        // Fast path: once the flag reads true, the guard is not taken at all.
        if (Volatile.Read(ref _tableRuleSchemaReady))
        {
            return;
        }

        using var guard = Enter();
        EnsureTableRuleSchema();
    }

    /// <summary>
    /// True only when the job exists, none of its fields has a lookup assignment, and lookup_rules
    /// has no row for it. A missing job answers false.
    /// </summary>
    private bool HasNoLookups(string jobId) =>
        ReadSnapshot<bool>((connection, transaction) =>
        {
            var job = ReadJob(transaction, jobId);
            if (job is null)
            {
                return false;
            }

            if (job.DocumentTypes.Any(type => type.Fields.Any(LookupPlan.HasAssignment)))
            {
                return false;
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM lookup_rules WHERE job_id = $jobId);";
            command.Parameters.AddWithValue("$jobId", jobId);
            // EXISTS yields 0 or 1, so 0 means no stored lookup rule.
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 0;
        });

    private static void ValidatePageBudget(PageBudget budget)
    {
        // An unmetered budget is accepted whatever its other values are.
        if (!budget.Metered)
        {
            return; // unmetered
        }

        // A metered budget needs a balance that is present and not negative. Zero is allowed.
        if (budget.BalancePages is not { } balance || balance < 0)
        {
            throw new InvalidDataException("A metered page budget needs a balance of zero or more pages.");
        }

        // The deadline and the host clock are optional, but when present each must parse as a UTC
        // time.
        if (budget.CheckinByUtc is { } deadline && !TryParseUtc(deadline, out _))
        {
            throw new InvalidDataException("The check-in deadline is not a date.");
        }

        if (budget.ClockUtc is { } clock && !TryParseUtc(clock, out _))
        {
            throw new InvalidDataException("The host clock is not a date.");
        }
    }

    /// <summary>
    /// The budget is a single row with id 1 that every write upserts. The caller's transaction
    /// covers both the upsert and the clock-floor update.
    /// </summary>
    private void WritePageBudget(SqliteTransaction transaction, PageBudget budget)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO page_budget(id, metered, balance_pages, checkin_by_utc, updated_utc) VALUES(1, $metered, $balance, $deadline, $now)
            ON CONFLICT(id) DO UPDATE SET metered=excluded.metered, balance_pages=excluded.balance_pages,
                checkin_by_utc=excluded.checkin_by_utc, updated_utc=excluded.updated_utc;
            """;
        command.Parameters.AddWithValue("$metered", budget.Metered ? 1 : 0);
        // When unmetered, the balance and the deadline are stored as NULL, so an old metered
        // balance does not stay behind.
        command.Parameters.AddWithValue("$balance", budget.Metered ? (object?)budget.BalancePages : DBNull.Value);
        command.Parameters.AddWithValue("$deadline", budget.Metered ? budget.CheckinByUtc ?? (object)DBNull.Value : DBNull.Value);
        command.Parameters.AddWithValue("$now", PageLedgerUtc(DateTimeOffset.UtcNow));
        command.ExecuteNonQuery();

        // A supplied clock overwrites the floor with that value as given. Without one,
        // AdvancePageClockFloor is handed the current time instead.
        if (budget.ClockUtc is { } clock && TryParseUtc(clock, out var parsed))
        {
            // A supplied host clock is a decision too. The clock floor keeps a reset
            // from leaving reading and pending pages while returning to an earlier day.
            using var floor = _connection.CreateCommand();
            floor.Transaction = transaction;
            floor.CommandText = "UPDATE page_budget SET clock_floor_utc=$clock WHERE id=1";
            floor.Parameters.AddWithValue("$clock", PageLedgerUtc(parsed));
            floor.ExecuteNonQuery();
        }
        else
        {
            AdvancePageClockFloor(transaction, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// A missing row or a metered value of 0 both read as unmetered.
    /// </summary>
    private PageBudget ReadPageBudget(SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT metered, balance_pages, checkin_by_utc FROM page_budget WHERE id=1";
        using var reader = command.ExecuteReader();
        if (!reader.Read() || reader.GetInt64(0) == 0)
            return new PageBudget(false, null, null, null); // unmetered, the usual case
        // A NULL balance on a metered row reads as 0 pages. ClockUtc always comes back null
        // because the row's clock floor is not selected here.
        return new PageBudget(true, reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
            reader.IsDBNull(2) ? null : reader.GetString(2), null);
    }

    private int HeldPages(SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Pages in the reading or pending state are the ones counted as held.
        command.CommandText = "SELECT COUNT(*) FROM page_ledger WHERE state IN ('reading','pending')";
        return Convert.ToInt32(command.ExecuteScalar(), global::System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts to UTC with fixed-width millisecond text, so stored values compare in time order as
    /// plain strings.
    /// </summary>
    private static string PageLedgerUtc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps only the protected fields of this document, as a case-insensitive set, and marks
    /// whether its line items are protected.
    /// </summary>
    internal PageTurnProtection ReadPageTurnProtection(string jobId, string batchId, string documentId)
    {
        using var guard = Enter();
        var warnings = ReadBatchCorrectionProtection(jobId, batchId);
        return new PageTurnProtection(warnings.FieldKeys.Where(key => key.DocumentId.Equals(documentId, StringComparison.Ordinal))
            .Select(key => key.FieldName).ToHashSet(StringComparer.OrdinalIgnoreCase),
            warnings.LineItemDocumentIds.Contains(documentId));
    }

    // One atomic fact for a saved boundary: the corrected document, its
    // digital-only replacement, and one completed operation. Old images
    // may outlive the transition, but old memory does not age backward.
    internal BatchBoundaryMutationResult TurnPage(
        string jobId, string batchId, DocumentResult expected, DocumentResult replacement,
        int pageNumber, CorrectionInput correction, PageTurnOwnership.Owner? ownership = null)
    {
        var documentId = expected.Id;
        // Warming happens before the guard is taken, and the guard is then entered through
        // EnterWarmed for the same job and batch.
        WarmSaveReadings(jobId, [batchId], false, false);
        using var guard = EnterWarmed(jobId, [batchId], () => Enter());
        // When an owner is given, its commit scope is held until the method returns, covering the
        // receipt check through the returned projection.
        using var commit = ownership?.EnterCommit();
        // A receipt carrying this owner's operation id means the same turn was already saved, so a
        // replay is refused rather than applied twice.
        if (ownership is not null && HasPageTurnReceipt(jobId, batchId, documentId, pageNumber, ownership.Id))
        {
            throw new InvalidOperationException("This page turn was already saved. Reopen the document.");
        }

        // The correction must be a page turn aimed at this exact page, and the replacement must
        // keep the document id and the same page numbers in the same order.
        if (!correction.Kind.Equals("page-turned", StringComparison.Ordinal) ||
            !correction.TargetId.Equals(OperatorPageTurn.PageTarget(documentId, pageNumber), StringComparison.Ordinal) ||
            !replacement.Id.Equals(documentId, StringComparison.Ordinal) ||
            !replacement.Pages.Select(page => page.Number).SequenceEqual(
                expected.Pages.Select(page => page.Number)))
        {
            throw new InvalidDataException(
                "The page turn does not name the page being saved. Reload the document before trying again.");
        }

        var current = GetBatchDocument(jobId, batchId, documentId) ??
            throw new InvalidDataException(
                "That document no longer exists. Reload the batch before trying again.");
        // Optimistic check: the stored document must serialize exactly as the expected one did.
        // Any difference means someone else changed it, and the turn is refused.
        if (JsonSerializer.Serialize(current, _json) !=
            JsonSerializer.Serialize(expected, _json))
        {
            throw new InvalidDataException(
                "This document changed while its page was being read again, so the page was left as it was. Turn it again.");
        }

        // The out flag decides below whether the other documents' ids are passed along to the
        // save.
        var read = ReadBatchForSingleCorrection(jobId, batchId, documentId, out var documentChangeCount) ??
            throw new InvalidDataException("That batch no longer exists.");
        if (!read.Documents.Any(item => item.Id.Equals(documentId, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "That document no longer exists. Reload the batch before trying again.");
        }

        // Only the turned document is swapped. Its ConfirmedAsWhole is cleared, so any earlier
        // whole-document confirmation does not survive the turn.
        var mutated = read with { Documents = [.. read.Documents.Select(item =>
            item.Id.Equals(documentId, StringComparison.Ordinal)
                ? replacement with { ConfirmedAsWhole = false }
                : item)] };
        // The boolean true and the list of other document ids are handed to SaveCorrectionCore.
        // The list is only sent when the read reported a document change count.
        SaveCorrectionCore(jobId, mutated, correction, [documentId], true,
            !documentChangeCount ? null : [.. read.Documents
                .Where(item => !item.Id.Equals(documentId, StringComparison.Ordinal)).Select(item => item.Id)]);
        // Depending on the correction kind, this may queue layout catch-up, and map debt also
        // raises FieldEvidenceChanged for the job.
        var layoutDebt = LayoutEvidenceDebtFor(correction.Kind);
        if (layoutDebt.Membership || layoutDebt.Maps) QueueLayoutCatchUpForConfirmation(jobId);
        if (layoutDebt.Maps) FieldEvidenceChanged?.Invoke(jobId);
        // Falls back to the caller's replacement if the stored copy cannot be read back.
        var stored = ReadSingleStoredDocument(jobId, batchId, documentId) ?? replacement;
        return new BatchBoundaryMutationResult(
            GetBatchOverview(jobId, batchId) ?? throw new InvalidDataException(
                "The updated batch projection is unavailable."),
            GetBatchDocumentIndex(jobId, batchId),
            [documentId], [stored]);
    }

    /// <summary>
    /// Sets no transaction and takes no guard, so callers must already hold Enter(). A receipt is a
    /// page-turned event for this page whose metadata operationId equals the operation.
    /// </summary>
    private bool HasPageTurnReceipt(string jobId, string batchId, string documentId, int pageNumber, string operation)
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            "SELECT 1 FROM correction_events WHERE job_id=$job AND batch_id=$batch AND kind=$kind AND target_id=$target AND json_extract(metadata_json,'$.operationId')=$operation LIMIT 1";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$batch", batchId);
        command.Parameters.AddWithValue("$kind", "page-turned");
        command.Parameters.AddWithValue("$target", OperatorPageTurn.PageTarget(documentId, pageNumber));
        command.Parameters.AddWithValue("$operation", operation);
        return command.ExecuteScalar() is not null;
    }

    // A same-request duplicate must not reject the owner who first won this
    // exact page turn. Never reuses another request id for different work.
    internal bool PageTurnWasSaved(
        string jobId, string batchId, string documentId,
        int pageNumber, string operation)
    {
        // Answers only whether this operation id's turn exists, so a repeated request can tell
        // that its own earlier turn was saved.
        using var guard = Enter();
        return HasPageTurnReceipt(jobId, batchId, documentId, pageNumber, operation);
    }

    // The protected read lives below the express lane's operation gate so at most
    // one mutation can own a batch while the reads proceed. Its duplicate answer,
    // which is only the snapshot of work already saved, may leap that line.
    internal BatchBoundaryMutationResult? PageTurnReceipt(
        string jobId, string batchId, string documentId,
        int pageNumber, string operation)
    {
        using var guard = Enter();
        // Null means no saved turn has this operation id. The document returned otherwise is the
        // current stored one, which may include changes made after the turn.
        if (!HasPageTurnReceipt(jobId, batchId, documentId, pageNumber, operation)) return null;
        var document = GetBatchDocument(jobId, batchId, documentId) ??
            throw new InvalidDataException(
                "The saved page turn's document is no longer available. Reopen the batch.");
        return new BatchBoundaryMutationResult(
            GetBatchOverview(jobId, batchId) ?? throw new InvalidDataException(
                "The saved page turn's batch is unavailable."),
            GetBatchDocumentIndex(jobId, batchId),
            [documentId], [document]);
    }

    /// <summary>
    /// Replays every page-turned event of the job in time order, with rowid breaking ties. Events
    /// whose metadata yields no lesson are skipped.
    /// </summary>
    internal PageTurnLessons ReadPageTurnLessons(string jobId)
    {
        // The order number, not dictionary order, decides the final sequence of lessons.
        var lessons = new Dictionary<string, (long Order, PageTurnLesson Lesson)>(StringComparer.Ordinal);
        var order = 0L;
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
            command.CommandText =
                """
                SELECT batch_id, target_id, metadata_json
                FROM correction_events
                WHERE job_id = $jobId AND kind = $kind
                ORDER BY occurred_at, rowid;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$kind", "page-turned");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var lesson = PageTurnLessons.FromMetadata(reader.IsDBNull(2) ? null : reader.GetString(2));
                if (lesson is null)
                {
                    continue;
                }

                // Keys that remember only the marks never shadow a turn that carries
                // the whole lesson, whichever key type it is stored under.
                var source = string.IsNullOrWhiteSpace(lesson.Source)
                    ? BatchMarkScope + (reader.IsDBNull(0) ? "" : reader.GetString(0)) + ":" + reader.GetString(1)
                    : lesson.Source;

                // Move the newer duplicate to the end. Substituting a newer lesson in
                // the older slot would change the boundary sequence.
                lessons.Remove(source);
                // For sources A, B, A in that order, the result is B followed by the newer A.
                lessons[source] = (order++, lesson);
            }
        return new PageTurnLessons([.. lessons.Values.OrderBy(item => item.Order).Select(item => item.Lesson)]);
    }

    // Persisted as ordinary correction evidence; every boundary operation that
    // does not carry the set writes null and therefore ends it. The case is kept
    // exactly as the caller sent it, consistently with the rest of this document.
    internal IReadOnlyList<string> ReadPageTurnScanMarks(string jobId, string batchId, string targetId)
    {
        // Only the newest page-turned event for this target counts. No event, or metadata with no
        // lesson, gives an empty list.
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText =
            """
                SELECT metadata_json
                FROM correction_events
                WHERE job_id = $jobId AND batch_id = $batchId AND target_id = $targetId AND kind = $kind
                ORDER BY occurred_at DESC, rowid DESC
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$batchId", batchId);
            command.Parameters.AddWithValue("$targetId", targetId);
            command.Parameters.AddWithValue("$kind", "page-turned");
            // Marks come back sorted ordinally, so the same set always reads back in the same
            // order.
            return PageTurnLessons.FromMetadata(command.ExecuteScalar() as string) is { } lesson
                ? [.. lesson.ScanMarks.Order(StringComparer.Ordinal)] : [];
    }

    internal DocumentStartPatternStatus DocumentStartPatternOf(string jobId)
    {
        // Only the first profile that has a printed start is used.
        var job = ReadJobForPrintedStart(jobId);
        var pattern = (job.BoundaryOpeningProfiles ?? [])
            .FirstOrDefault(profile => profile.PrintedStart != null)?.PrintedStart;
        // The pattern counts as in effect only when it is set and the separation mode does not
        // already decide boundaries from the barcode text.
        return new DocumentStartPatternStatus(jobId, pattern, job.SeparationMode,
            pattern != null && !SeparationMode.DecidesBoundaries(job.SeparationMode, job.SeparationBarcodeText));
    }

    // No decoder handles the pattern itself: with every page kept a page that
    // begins a document decides the split, with the first page kept only a page
    // more identical than the rest does, and where a scanned pile's own mark
    // decides a boundary the pattern would be taken in as a second reading of it.
    internal DocumentStartPatternStatus SetDocumentStartPattern(string jobId, string? pattern)
    {
        // A pattern that PrintedStartPattern rejects stops the call before the job is read. A null
        // pattern clears the setting.
        if (pattern is not null && PrintedStartPattern.Problem(pattern) is { } problem)
        {
            throw new InvalidOperationException(problem);
        }

        var job = ReadJobForPrintedStart(jobId);
        bool Other(BoundaryOpeningProfile profile) => profile.PrintedStart == null;
        // All printed-start profiles are dropped and, when a pattern is given, one new profile is
        // appended after the kept ones, so at most one remains.
        job = job with
        {
            BoundaryOpeningProfiles = pattern is null
                ? [.. (job.BoundaryOpeningProfiles ?? []).Where(Other)]
                : [.. (job.BoundaryOpeningProfiles ?? []).Where(Other),
                    new BoundaryOpeningProfile(PrintedStartProfileId, [], 3, true, null, pattern)]
        };
        SaveJob(job);
        EngineLog.Write($"Document start pattern set job={EngineLogTerm.Word(jobId)} on={pattern is not null}");
        // The status is read back from the saved job rather than built from the local copy.
        return DocumentStartPatternOf(jobId);
    }

    // Reads a job definition for document-start setup.
    private JobDefinition ReadJobForPrintedStart(string jobId)
    {
        using var guard = Enter();
        // Throws instead of returning null, so callers always get a job.
        return ReadJob(null, jobId) ?? throw new InvalidOperationException("That job does not exist.");
    }
}
