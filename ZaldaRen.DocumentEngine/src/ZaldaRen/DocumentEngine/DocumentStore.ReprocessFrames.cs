/*
 * Turns stored batch pages, and pages whose latest correction is a removal, into reprocessing
 * records keyed by a normalized physical frame (an upper-cased full source path plus a source page
 * number). It then gives each run of consecutive pages from one file a shared source-occurrence
 * identity. A second group of members checks a refreshed or reclassified batch projection against
 * the batch as currently stored. Inside one read snapshot it confirms that document identities and
 * page sets have not moved and swaps in the refreshed documents. It also captures the job,
 * correction protection, confirmation fingerprints, projected revision and correction stamp before
 * handing off to the reviewed-state preservation core. Correction events are also folded into the
 * sets of document types, fields and line items that count as reviewed work.
 */
using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Reads every page of the batch with its owning document, in page-number order. A page whose
    /// source path is blank, or whose source page number is zero or negative, still gets a record,
    /// but with a null frame. Only the exact, case-sensitive workflow state "active" maps to
    /// Active; any other state becomes Terminal. A null source path is stored as an empty string,
    /// while the preview path and document columns are read as non-null.
    /// </summary>
    private IReadOnlyList<StoredReprocessPage> ReadStoredReprocessPages(string batchId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            SELECT pages.page_number,pages.source_path,pages.source_page_number,
                   pages.preview_path,pages.source_occurrence_id,
                   documents.document_id,documents.workflow_state
            FROM batch_pages pages
            JOIN batch_documents documents
              ON documents.batch_id=pages.batch_id AND documents.document_id=pages.document_id
            WHERE pages.batch_id=$batchId
            ORDER BY pages.page_number;
            """;
        command.Parameters.AddWithValue("$batchId", batchId);
        var pages=new List<StoredReprocessPage>();
        using var reader=command.ExecuteReader();
        while(reader.Read()){
            var sourcePath=reader.IsDBNull(1)?null:reader.GetString(1);
            var sourcePageNumber=reader.GetInt32(2);
            // The frame is the comparison key later used by AssignReprocessOccurrenceIds; a page
            // without one breaks any continuing run there.
            var frame=TryReprocessFrame(sourcePath,sourcePageNumber,out var knownFrame)?(ReprocessFrame?)knownFrame:null;
            pages.Add(new(
                frame,
                reader.GetInt32(0),
                sourcePath??string.Empty,
                reader.GetString(3),
                reader.IsDBNull(4)?null:reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6).Equals("active",StringComparison.Ordinal)
                    ?ReprocessFrameState.Active
                    :ReprocessFrameState.Terminal));
        }
        return pages;
    }

    /// <summary>
    /// Returns pages that are removed right now. For each target, only the newest page-removed or
    /// page-restored event counts, with ties on occurred_at broken by rowid, and the target is kept
    /// only when that newest event is a removal. A page removed, restored and removed again is
    /// returned, while one removed and then restored is not. Each row is rebuilt from the tombstone
    /// JSON stored as the event's before state.
    /// </summary>
    private IReadOnlyList<StoredReprocessPage> ReadCurrentlyRemovedReprocessPages(string jobId,string batchId){
        using var command=_connection.CreateCommand();
        command.CommandText=
            """
            WITH latest AS (
                SELECT kind,before_json,
                       ROW_NUMBER() OVER (
                           PARTITION BY target_id
                           ORDER BY occurred_at DESC,rowid DESC) AS rank
                FROM correction_events
                WHERE job_id=$jobId AND batch_id=$batchId
                  AND kind IN ($removed,$restored)
            )
            SELECT before_json FROM latest
            WHERE rank=1 AND kind=$removed;
            """;
        command.Parameters.AddWithValue("$jobId",jobId);
        command.Parameters.AddWithValue("$batchId",batchId);
        command.Parameters.AddWithValue("$removed","page-removed");
        command.Parameters.AddWithValue("$restored","page-restored");
        var pages=new List<StoredReprocessPage>();
        using var reader=command.ExecuteReader();
        while(reader.Read()){
            RemovedPageTombstone tombstone=null;
            // Unreadable JSON is swallowed so one corrupt tombstone cannot stop the whole read; it
            // falls through to the null case below.
            try{
                if(!reader.IsDBNull(0))
                    tombstone=JsonSerializer.Deserialize<RemovedPageTombstone>(reader.GetString(0),_json);
            }
            catch(JsonException){}
            // A tombstone that is missing, unparsable or of any version other than 1 still yields
            // a Removed placeholder with no frame, page number 0 and empty identities. The count
            // of removed pages stays intact, while nothing in it can join an occurrence run.
            if(tombstone is null||tombstone.Version!=1){
                pages.Add(new(null,0,string.Empty,string.Empty,null,string.Empty,
                    ReprocessFrameState.Removed));
                continue;
            }
            // Unlike stored pages, a removed page's frame is rebuilt from the tombstone's saved
            // PageResult, so it reflects the page as it was when removed.
            var frame=TryReprocessFrame(tombstone.Page,out var removedFrame)
                ?(ReprocessFrame?)removedFrame:null;
            pages.Add(new(
                frame,
                tombstone.Page.Number,
                tombstone.Page.SourcePath??string.Empty,
                tombstone.Page.PreviewPath,
                tombstone.Page.SourceOccurrenceId,
                tombstone.DocumentId,
                ReprocessFrameState.Removed));
        }
        return pages;
    }

    /// <summary>
    /// Builds a frame from a PageResult's source path and source page number through the string
    /// overload below.
    /// </summary>
    private static bool TryReprocessFrame(
        PageResult page,out ReprocessFrame frame)=>
        TryReprocessFrame(page.SourcePath,page.SourcePageNumber,out frame);

    /// <summary>
    /// Walks pages in page-number order and gives each one a source-occurrence identity, so pages
    /// read in one physical pass over a file share one id. A page keeps its trimmed stored id when
    /// it has one. Otherwise it joins the running id when it continues the same source file at a
    /// higher source page number with a matching legacy base, or it receives the next free
    /// "base:index" id. Frameless pages pass through unchanged and end the current run. An id
    /// shared by two separate runs raises InvalidDataException.
    /// </summary>
    private static IReadOnlyList<StoredReprocessPage> AssignReprocessOccurrenceIds(
        IEnumerable<StoredReprocessPage> pages){
        var normalized=new List<StoredReprocessPage>();
        // Every id claimed by a run so far; used to detect reuse across runs.
        var assigned=new HashSet<string>(StringComparer.Ordinal);
        // Next suffix to try for each legacy base, so repeat imports from one folder get :0, :1,
        // :2 and so on.
        var nextIndexByBase=new Dictionary<string,int>(StringComparer.Ordinal);
        // State of the run being extended: its normalized source path, id, legacy base and last
        // source page number.
        string currentSourcePath=null;
        string currentOccurrenceId=null;
        string currentOccurrenceBase=null;
        var expectedPageNumber=0;
        foreach(var page in pages.OrderBy(page=>page.PageNumber)){
            if(page.Frame is not {} frame){
                // A damaged row has no trustworthy physical frame; allow it to
                // enter the current import as new work rather than borrow an
                // occurrence from a neighbour after its frame was lost.
                normalized.Add(page);
                currentSourcePath=null;
                currentOccurrenceId=null;
                currentOccurrenceBase=null;
                expectedPageNumber=0;
                continue;
            }
            var sourceOccurrenceId=string.IsNullOrWhiteSpace(page.SourceOccurrenceId)
                ?null:page.SourceOccurrenceId.Trim();
            // Trimmed stored ids longer than 256 characters are rejected rather than truncated.
            if(sourceOccurrenceId is {Length:>256})
                throw new InvalidDataException(
                    "A stored source-occurrence identity is too long to use safely.");
            var occurrenceBase=LegacyReprocessOccurrenceBase(page);
            // A page continues the current run only when a run is open, the normalized source path
            // matches, and its source page number is strictly higher than the last one. Source
            // pages 1, 2, 3 of one file continue; a later page 1 of the same file starts a new
            // run, as does a switch to another file.
            var warmAllOcrContinuation=
                currentOccurrenceId is not null
                &&frame.SourcePath.Equals(currentSourcePath,StringComparison.Ordinal)
                &&frame.SourcePageNumber>expectedPageNumber;
            string occurrenceId;
            if(sourceOccurrenceId is not null)
                occurrenceId=sourceOccurrenceId;
            else{
                // Without a stored id, continuation also requires the run's id to come from this
                // page's legacy base: either a generated "base:n" id, or a run whose previous page
                // had the same base. Three pages of one file with previews in one folder get
                // base:0 three times; a second import of that file afterwards gets base:1.
                if(warmAllOcrContinuation
                   &&(currentOccurrenceId.StartsWith(occurrenceBase+":",
                          StringComparison.Ordinal)
                      ||occurrenceBase.Equals(currentOccurrenceBase,
                          StringComparison.Ordinal))){
                    occurrenceId=currentOccurrenceId;
                }
                else{
                    // The do/while skips suffixes already claimed by an earlier run, and the
                    // counter is saved one past the last suffix tried.
                    var index=nextIndexByBase.GetValueOrDefault(occurrenceBase);
                    do{
                        occurrenceId=$"{occurrenceBase}:{index++}";
                    }while(assigned.Contains(occurrenceId));
                    nextIndexByBase[occurrenceBase]=index;
                }
            }
            // The uniqueness check is skipped only when the page extends the current run with that
            // run's id; otherwise the id must be new. A stored id that reappears after a different
            // run, or after a frameless page, therefore throws.
            if((!warmAllOcrContinuation
                ||!occurrenceId.Equals(currentOccurrenceId,StringComparison.Ordinal))
               &&!assigned.Add(occurrenceId))
                throw new InvalidDataException(
                    "A stored source-occurrence identity is reused by more than one physical import.");
            // Each output record is a copy carrying the chosen id.
            normalized.Add(page with{SourceOccurrenceId=occurrenceId});
            // The run now continues from this page, whether its id was stored or generated.
            currentSourcePath=frame.SourcePath;
            currentOccurrenceId=occurrenceId;
            currentOccurrenceBase=occurrenceBase;
            expectedPageNumber=frame.SourcePageNumber;
        }
        return normalized;
    }

    /// <summary>
    /// Derives a per-folder base from the preview file's directory: the full directory path is
    /// upper-cased and hashed with SHA-256, and the first 24 hex characters are kept behind a
    /// "legacy-" prefix. When the preview path has no directory (as for a root) or cannot be parsed
    /// (for example when empty), the page's normalized source path is hashed instead, or an empty
    /// string when there is no frame. The same folder in different letter case gives the same base.
    /// </summary>
    private static string LegacyReprocessOccurrenceBase(StoredReprocessPage page){
        string frameDirectory;
        try{
            frameDirectory=Path.GetDirectoryName(
                Path.GetFullPath(page.PreviewPath.Trim()))??
                (page.Frame?.SourcePath??string.Empty);
        }
        catch(Exception ex) when(
            ex is ArgumentException or NotSupportedException or PathTooLongException){
            frameDirectory=page.Frame?.SourcePath??string.Empty;
        }
        var hash=Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(frameDirectory.ToUpperInvariant())));
        return "legacy-"+hash[..24];
    }

    /// <summary>
    /// Strict form of TryReprocessFrame for callers that cannot continue without a frame. It throws
    /// InvalidDataException for a blank source path, a source page number below 1 or a path that
    /// cannot be parsed.
    /// </summary>
    private static ReprocessFrame RequiredReprocessFrame(PageResult page)=>
        TryReprocessFrame(page,out var frame)
            ?frame
            :throw new InvalidDataException(
                "A page is missing the source-file identity required for a safe full re-read.");

    /// <summary>
    /// Normalizes the frame key: the trimmed source path is made absolute and upper-cased, so paths
    /// differing only in letter case or relative form compare equal. Blank paths, page numbers of
    /// zero or less, and paths rejected by Path.GetFullPath return false with a default frame.
    /// </summary>
    private static bool TryReprocessFrame(
        string sourcePath,int sourcePageNumber,out ReprocessFrame frame){
        frame=default;
        if(string.IsNullOrWhiteSpace(sourcePath)||sourcePageNumber<=0) return false;
        try{
            frame=new(
                Path.GetFullPath(sourcePath.Trim()).ToUpperInvariant(),
                sourcePageNumber);
            return true;
        }catch(Exception ex) when(
            ex is ArgumentException or NotSupportedException or PathTooLongException){
            return false;
        }
    }

    /// <summary>
    /// Behaves like PreserveProjectedBatchState, except that a document no longer in the active
    /// batch is accepted when its committed, non-canceled export still holds the same pages. Saved
    /// readings are warmed before the snapshot is read.
    /// </summary>
    public ProcessResult PreserveSchemaRefreshState(
        string jobId,ProcessResult openingSnapshot,ProcessResult refreshedSnapshot,
        bool forOperator=false){
        WarmSaveReadings(jobId,[openingSnapshot.BatchId],forOperator);
        var reconciled=PrepareProjectedBatchState(
            jobId,openingSnapshot,refreshedSnapshot,allowExportedDocuments:true);
        return PreserveReviewedStateCore(
            jobId,reconciled.OpeningSnapshot,reconciled.CurrentSnapshot,
            reconciled.ProjectedCurrent,forOperator);
    }
    /// <summary>
    /// Saves warm readings for the batch and reconciles the refreshed projection against the stored
    /// batch in one snapshot. It then preserves reviewed state against that result. Every opening
    /// document must still be in the current batch with the same pages.
    /// </summary>
    public ProcessResult PreserveProjectedBatchState(
        string jobId,ProcessResult openingSnapshot,ProcessResult refreshedSnapshot,
        bool forOperator=false){
        WarmSaveReadings(jobId,[openingSnapshot.BatchId],forOperator);
        var reconciled=PrepareProjectedBatchState(jobId,openingSnapshot,refreshedSnapshot);
        return PreserveReviewedStateCore(
            jobId,reconciled.OpeningSnapshot,reconciled.CurrentSnapshot,
            reconciled.ProjectedCurrent,forOperator);
    }

    /// <summary>
    /// Reads the batch's projected snapshot revision within the given transaction. When the row is
    /// absent, ExecuteScalar yields no long, and this throws InvalidDataException;
    /// PreserveBoundaryReclassificationState treats that as having no projection.
    /// </summary>
    private static long ReadProjectedBatchRevision(
        SqliteTransaction transaction,string batchId){
        using var command=transaction.Connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText=
            "SELECT revision FROM export_batch_snapshot_revisions WHERE batch_id=$batch;";
        command.Parameters.AddWithValue("$batch",batchId);
        return command.ExecuteScalar() is long revision
            ?revision
            :throw new InvalidDataException("The projected batch revision is missing.");
    }

    /// <summary>
    /// Runs inside ReadSnapshot, reusing the caller's transaction if one exists and otherwise
    /// opening and disposing its own deferred one, so all reads see one state. The returned opening
    /// snapshot is the batch as currently stored, not the one passed in. The returned current
    /// snapshot is that batch with each opening document replaced by its refreshed version;
    /// documents found only in the stored batch are kept as they are.
    /// </summary>
    private (ProcessResult OpeningSnapshot,ProcessResult CurrentSnapshot,ProjectedPreservationSnapshot ProjectedCurrent)
        PrepareProjectedBatchState(
            string jobId,ProcessResult openingSnapshot,ProcessResult refreshedSnapshot,
            bool allowExportedDocuments=false)=>
        ReadSnapshot<(
            ProcessResult OpeningSnapshot,
            ProcessResult CurrentSnapshot,
            ProjectedPreservationSnapshot ProjectedCurrent)>(
            (connection,existingTransaction)=>{
                var ownsTransaction=existingTransaction is null;
                using var ownedTransaction=ownsTransaction
                    ?connection.BeginTransaction(deferred:true):null;
                var transaction=existingTransaction??ownedTransaction;
                var revision=ReadProjectedBatchRevision(
                    transaction,openingSnapshot.BatchId);
                var job=ReadJob(transaction,jobId)
                    ?? throw new InvalidDataException("That job no longer exists.");
                var current=ReadBatch(transaction,jobId,openingSnapshot.BatchId)
                    ?? throw new InvalidDataException(
                        "The active batch was closed while its document projection was being refreshed.");
                var currentProtection=ReadBatchCorrectionProtection(
                    jobId,openingSnapshot.BatchId,transaction);
                var currentFingerprints=ReadDocumentConfirmationFingerprints(
                    jobId,openingSnapshot.BatchId,transaction);
                // ToDictionary throws ArgumentException if a snapshot lists the same document id
                // twice.
                var openingById=openingSnapshot.Documents.ToDictionary(
                    document=>document.Id,StringComparer.Ordinal);
                var openingDocumentIds=openingById.Keys.ToHashSet(
                    StringComparer.Ordinal);
                // Refreshed documents outside the opening set are ignored, but every opening
                // document must have a refreshed counterpart.
                var refreshedById=refreshedSnapshot.Documents
                    .Where(document=>openingDocumentIds.Contains(document.Id))
                    .ToDictionary(document=>document.Id,StringComparer.Ordinal);
                if(openingDocumentIds.Any(documentId=>!refreshedById.ContainsKey(documentId)))
                    throw new InvalidDataException(
                        "A document changed identity while its projection was being refreshed.");
                var currentById=current.Documents.ToDictionary(
                    document=>document.Id,StringComparer.Ordinal);
                foreach(var (documentId,openingDocument) in openingById){
                    if(!currentById.TryGetValue(documentId,out var currentDocument)){
                        // A document that left the active batch is accepted when a frozen or
                        // exported row, joined to a non-canceled export, still holds JSON with the
                        // same id and the same page key. Such a document stays out of the updated
                        // snapshot because it is not in the stored batch.
                        if(allowExportedDocuments){
                            using var lookup=connection.CreateCommand();
                            lookup.Transaction=transaction;
                            lookup.CommandText=
                                """
                                SELECT d.document_json
                                FROM batch_documents d
                                JOIN document_exports e ON e.export_id=d.export_id
                                  AND e.job_id=d.job_id AND e.batch_id=d.batch_id
                                  AND e.document_id=d.document_id
                                WHERE d.job_id=$job AND d.batch_id=$batch AND d.document_id=$document
                                  AND d.workflow_state IN ('frozen','exported')
                                  AND e.state <> 'canceled';
                                """;
                            lookup.Parameters.AddWithValue("$job",jobId);
                            lookup.Parameters.AddWithValue("$batch",openingSnapshot.BatchId);
                            lookup.Parameters.AddWithValue("$document",documentId);
                            if(lookup.ExecuteScalar() is string raw){
                                var committed=JsonSerializer.Deserialize<DocumentResult>(raw,_json);
                                if(committed is not null&&committed.Id==documentId
                                    &&DocumentPageKey(openingDocument).Equals(
                                        DocumentPageKey(committed),StringComparison.Ordinal))
                                    continue;
                            }
                        }
                        throw new InvalidDataException(
                            "A document changed identity while its projection was being refreshed. Retry the work against the current batch.");
                    }
                    // Only the page key is compared here, so other differences between the opening
                    // and stored versions are carried over by the refreshed copy.
                    if(!DocumentPageKey(openingDocument).Equals(
                        DocumentPageKey(currentDocument),StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "A document changed pages while its projection was being refreshed. Retry the work against the current document boundaries.");
                }
                var updatedCurrent=current with{
                    Documents=current.Documents
                        .Select(document=>openingDocumentIds.Contains(document.Id)
                            ?refreshedById[document.Id]
                            :document)
                        .ToList(),
                };
                // Bundles what the preservation core compares against: the job, current protection
                // and fingerprints, the revision read at the start and the correction stamp.
                return (
                    current,
                    updatedCurrent,
                    new(job,
                        currentProtection,
                        currentFingerprints,
                        revision,
                        ReadCorrectionStamp(transaction,jobId,openingSnapshot.BatchId)));
            });

    /// <summary>
    /// Only the affected documents are checked and swapped for their reclassified versions. When
    /// the batch has no projected revision row, preparation still succeeds, and the plain
    /// PreserveReviewedState path is used instead of the projected core.
    /// </summary>
    public ProcessResult PreserveBoundaryReclassificationState(
        string jobId,ProcessResult openingSnapshot,ProcessResult reclassifiedSnapshot,
        IReadOnlyCollection<string> affectedDocumentIds,bool forOperator=false){
        WarmSaveReadings(jobId,[openingSnapshot.BatchId],forOperator);
        var prepared=ReadSnapshot<(
            (ProcessResult OpeningSnapshot,ProcessResult CurrentSnapshot) Documents,
            ProjectedPreservationSnapshot ProjectedCurrent)>(
            (connection,existing)=>{
                using var owned=existing is null?connection.BeginTransaction(deferred:true):null;
                var transaction=existing??owned;
                var reconciled=PrepareBoundaryReclassificationState(
                    transaction,jobId,openingSnapshot,reclassifiedSnapshot,
                    affectedDocumentIds);
                // A missing revision selects the non-projected path rather than failing, but the
                // job must still exist otherwise.
                long revision;
                try{revision=ReadProjectedBatchRevision(transaction,reconciled.OpeningSnapshot.BatchId);}
                catch(InvalidDataException){return (reconciled,null);}
                return (
                    reconciled,
                    new(ReadJob(transaction,jobId)??throw new InvalidDataException("That job no longer exists."),
                        ReadBatchCorrectionProtection(jobId,reconciled.OpeningSnapshot.BatchId,transaction),
                        ReadDocumentConfirmationFingerprints(jobId,reconciled.OpeningSnapshot.BatchId,transaction),
                        revision,ReadCorrectionStamp(transaction,jobId,reconciled.OpeningSnapshot.BatchId)));
            });
        var (reconciledDocuments,projectedCurrent)=prepared;
        return projectedCurrent is null
            ?PreserveReviewedState(jobId,reconciledDocuments.OpeningSnapshot,
                reconciledDocuments.CurrentSnapshot,forOperator)
            :PreserveReviewedStateCore(jobId,
                reconciledDocuments.OpeningSnapshot,
                reconciledDocuments.CurrentSnapshot,projectedCurrent,forOperator);
    }

    /// <summary>
    /// Each affected id must be present in the opening, reclassified and stored snapshots, and its
    /// stored page key must equal its opening page key; otherwise InvalidDataException is thrown.
    /// Duplicate affected ids collapse in the set. An empty set returns the stored batch with a new
    /// but identical documents list.
    /// </summary>
    private (ProcessResult OpeningSnapshot,ProcessResult CurrentSnapshot)
        PrepareBoundaryReclassificationState(
            SqliteTransaction transaction,string jobId,ProcessResult openingSnapshot,
            ProcessResult reclassifiedSnapshot,IReadOnlyCollection<string> affectedDocumentIds){
        var current=ReadBatch(transaction,jobId,openingSnapshot.BatchId)
            ?? throw new InvalidDataException(
                "The corrected batch was closed while its indexing was being refreshed.");
        var affected=affectedDocumentIds.ToHashSet(StringComparer.Ordinal);
        var openingById=openingSnapshot.Documents.ToDictionary(
            document=>document.Id,StringComparer.Ordinal);
        var refreshedById=reclassifiedSnapshot.Documents
            .Where(document=>affected.Contains(document.Id))
            .ToDictionary(document=>document.Id,StringComparer.Ordinal);
        foreach(var documentId in affected){
            if(!openingById.TryGetValue(documentId,out var openingDocument)
                ||!refreshedById.TryGetValue(documentId,out var refreshedDocument)
                ||current.Documents.FirstOrDefault(
                    document=>document.Id.Equals(documentId,StringComparison.Ordinal))
                    is not {} currentDocument)
                throw new InvalidDataException(
                    "A document changed identity while its boundary indexing was being refreshed.");
            if(!DocumentPageKey(openingDocument).Equals(
                DocumentPageKey(currentDocument),StringComparison.Ordinal))
                throw new InvalidDataException(
                    "A document changed pages while its boundary indexing was being refreshed. Recheck the current boundary instead.");
        }
        var updatedCurrent=current with{
            Documents=current.Documents
                .Select(document=>affected.Contains(document.Id)
                    ?refreshedById[document.Id]
                    :document).ToList(),
        };
        return (current,updatedCurrent);
    }

    /// <summary>
    /// A document counts as reviewed when any of these holds: its type is verified, type
    /// corrections still protect it, line-item corrections or verified line rows exist, a field
    /// correction targets it, or a field other than "Document type" (compared case-insensitively)
    /// is verified.
    /// </summary>
    private static bool HasReviewedWork(DocumentResult document,
        BatchCorrectionProtection protection)=>
        document.DocumentTypeVerified
        ||TypeHistoryProtects(document,protection)
        ||protection.LineItemDocumentIds.Contains(document.Id)
        ||document.LineItems.Any(row=>row.Verified)
        ||protection.FieldKeys.Any(key=>
            key.DocumentId.Equals(document.Id,StringComparison.Ordinal))
        ||document.Fields.Any(field=>
            field.Verified&&!field.Name.Equals("Document type",StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Type corrections protect a document unless it still waits for its type to be picked again
    /// after a type removal. They also do not protect when its type source is the older "document
    /// type removed, read again" value, unless the type has since been verified.
    /// </summary>
    private static bool TypeHistoryProtects(DocumentResult document,
        BatchCorrectionProtection protection)=>
        protection.TypeDocumentIds.Contains(document.Id)
        &&!AwaitsRemovedTypeRepick(document)
        // Compatibility: removed type rows/events written by the first
        // pinned-type builds rolled the field back to unknown. Do not
        // protect the useless recorded unknown only because that older
        // mutation happened once.
        &&(!string.Equals(document.DocumentTypeSource,
            "document type removed, read again",StringComparison.Ordinal)
           ||document.DocumentTypeVerified);

    /// <summary>
    /// A document unfiled when its type was removed that still waits for a person to pick its type
    /// again: neither its type nor the whole document has been confirmed since.
    /// </summary>
    internal static bool AwaitsRemovedTypeRepick(DocumentResult document) =>
        document.DocumentTypeSource is ReviewState.TypeFromRemovedType or ReviewState.TypeFromRemovedTypeAnswersKept
        && !document.DocumentTypeVerified && !document.ConfirmedAsWhole;

    /// <summary>
    /// Folds every correction event of the batch, oldest first, into three sets: documents with
    /// type corrections, (document, field) keys with field corrections, and documents with
    /// line-item corrections. It works with or without a transaction, falling back to the store's
    /// own connection.
    /// </summary>
    private BatchCorrectionProtection ReadBatchCorrectionProtection(
        string jobId,string batchId,SqliteTransaction? transaction=null){
        using var command=(transaction?.Connection??_connection).CreateCommand();
        command.Transaction=transaction;
        var job=ReadJob(transaction,jobId);
        // The job may be null here; then no type names are treated as removed.
        var hasRemovedTypes=job?.RemovedDocumentTypes is{Count:>0};
        // The fourth column is true when the event was retired by a learning reset whose origin is
        // type-removal.
        command.CommandText=
            """
            SELECT kind, target_id, after_json,
                   EXISTS (SELECT 1 FROM learning_retired_events retired
                           JOIN learning_resets resets ON resets.reset_id = retired.reset_id
                           WHERE retired.event_id = correction_events.event_id AND resets.origin = 'type-removal')
            FROM correction_events
            WHERE job_id = $jobId AND batch_id = $batchId
            ORDER BY occurred_at;
            """;
        command.Parameters.AddWithValue("$jobId",jobId);
        command.Parameters.AddWithValue("$batchId",batchId);
        var types=new HashSet<string>(StringComparer.Ordinal);
        var fields=new HashSet<ProtectedFieldKey>();
        var lineItems=new HashSet<string>(StringComparer.Ordinal);
        using var reader=command.ExecuteReader();
        while(reader.Read()){
            var kind=reader.GetString(0);
            var targetId=reader.GetString(1);
            var value=reader.IsDBNull(2)?null:reader.GetString(2);
            // Kind prefixes are matched case-insensitively. A type correction adds protection only
            // when it was not retired by a type-removal reset and its recorded documentType is not
            // one of the job's removed types.
            if(kind.StartsWith("document-type-",StringComparison.OrdinalIgnoreCase))
            {
                var retired=reader.GetInt64(3)!=0;
                if(!retired&&(!hasRemovedTypes||!IsRemovedTypeName(job,
                    ReadJsonString(value,"documentType"))))
                    types.Add(targetId);
            }
            else if(kind.StartsWith("field-value-",StringComparison.OrdinalIgnoreCase)){
                // A field correction adds a key only when ReadFieldCorrection returns a result.
                var correction=ReadFieldCorrection(value);
                if(correction is not null)
                    fields.Add(new(correction.DocumentId,correction.FieldName));
            }
            else if(kind.Equals("line-items-verified",StringComparison.OrdinalIgnoreCase)
                ||kind.StartsWith("line-item-",StringComparison.OrdinalIgnoreCase)){
                // The document id comes from the event JSON, falling back to the part of target_id
                // before the first colon: a target of "doc7:row3" gives "doc7". Blank results are
                // dropped.
                var documentId=ReadJsonString(value,"documentId")
                    ?? targetId.Split(':',2)[0];
                if(!string.IsNullOrWhiteSpace(documentId))
                    lineItems.Add(documentId);
            }
        }
        return new(types,fields,lineItems);
    }

    /// <summary>
    /// Compares two protections as sets, ignoring order, so the same events folded in a different
    /// order still match.
    /// </summary>
    private static bool SameBatchCorrectionProtection(
        BatchCorrectionProtection left,BatchCorrectionProtection right)=>
        left.TypeDocumentIds.SetEquals(right.TypeDocumentIds)
        &&left.FieldKeys.SetEquals(right.FieldKeys)
        &&left.LineItemDocumentIds.SetEquals(right.LineItemDocumentIds);
}
