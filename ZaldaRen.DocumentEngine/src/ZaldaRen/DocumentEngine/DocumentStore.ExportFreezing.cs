/*
 * Works out which active documents in a job's latest batch can be exported, and freezes them into
 * stored exports. Eligibility inspection reads from a private read-only SQLite snapshot and
 * assesses each document, applying saved destination and route holds. It then rereads the
 * suggestion evidence revision to report whether anything moved. Freezing reads a freeze read set
 * in a rolled-back transaction and prepares external state outside it: validated folders, reserved
 * names, and open, hashed page files. It then rereads the set under an immediate transaction and
 * commits only if the state token and the leased pages still match. Both paths capture document
 * confirmation proofs first and pass them into their reads.
 */
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Test hook called with the job id at the start of PrepareFreezeExternalState, before any
    /// folder validation or page file is opened.
    /// </summary>
    internal Action<string>? BeforeFreezeExternalPreflightForTests { get; set; }

    /// <summary>
    /// Test hook passed as a callback to OpenBoundedPhysicalFileForRead for each page, receiving
    /// that page's preview path.
    /// </summary>
    internal Action<string>? BeforeFreezePageLeafOpenForTests { get; set; }

    internal Action<string>? BeforeConfirmationPageLeafOpenForTests { get; set; }

    /// <summary>
    /// Test hook called with the job id once the proof set has been built, just before it is
    /// returned.
    /// </summary>
    internal Action<string>? AfterConfirmationProofsCapturedForTests { get; set; }

    internal Action<string>? AfterConfirmationSaveProofsCapturedForTests { get; set; }

    internal Action<string>? AfterConfirmationWrapperPostSaveGateEnteredForTests { get; set; }

    /// <summary>
    /// Counts eligible and blocked documents without writing anything. The total passed to the
    /// result is eligible plus blocker lines, and held documents are included as blockers.
    /// changedAfterSnapshot reports whether the evidence revision moved while the snapshot was
    /// being assessed. stamp is set only for a fully empty, stable result when stampNothingReady is
    /// true.
    /// </summary>
    private LocalExportEligibility InspectLocalExportEligibilityOnce(
        string jobId,
        string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds,
        bool allowAutomaticRoutes,
        string? expectedAuthorizationRevision,
        bool applySavedDestinationHolds,
        bool stampNothingReady,
        out bool changedAfterSnapshot,
        out NothingReadyStamp? stamp)
    {
        changedAfterSnapshot = false;
        stamp = null;
        var phaseClock = Stopwatch.StartNew();
        var previousPhase = 0L;
        // Logs the time since the previous phase and the total so far; previousPhase is captured
        // by the closure. Example: calls at 40 ms and 65 ms log durations 40 and 25.
        void Phase(string phase, int documents)
        {
            var now = phaseClock.ElapsedMilliseconds;
            EngineLog.Write(
                $"@@EXPORT-INSPECT-PHASE@@ phase={EngineLogTerm.Word(phase)} documents={documents} " +
                $"duration_ms={now - previousPhase} elapsed_ms={now}");
            previousPhase = now;
        }

        if (!ExportVocabulary.TriggerModes.Contains(trigger)) throw new InvalidDataException("The export trigger is not supported.");

        // Proofs are captured before the snapshot opens and stay held until this method returns,
        // so assessments compare against pages held open here.
        using var confirmationProvenance = CaptureExistingDocumentConfirmationProofs(jobId, requestedDocumentIds);
        Phase("confirmation-proofs", confirmationProvenance.Proofs.Count);
        // A separate unpooled, read-only connection with a private cache, so the deferred
        // transaction below reads on its own connection rather than the store's shared read
        // connection.
        var snapshotBuilder = new SqliteConnectionStringBuilder(_readConnection.ConnectionString)
        {
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };
        using var snapshot = new SqliteConnection(snapshotBuilder.ConnectionString);
        snapshot.Open();
        using var transaction = snapshot.BeginTransaction(deferred: true);
        // Read inside the snapshot transaction; the value is compared with a fresh read after
        // rollback to set changedAfterSnapshot.
        var evidenceRevision = ReadSuggestionEvidenceRevision(transaction, jobId);
        JobDefinition job;
        using (Enter("InspectLocalExportEligibilityOnce"))
        {
            job = ReadJob(transaction, jobId) ?? throw new InvalidDataException("That job no longer exists.");
        }

        AfterExportInspectionSnapshotOpenedForTests?.Invoke(jobId);
        // The store stamp and reviewer are captured at the start, so the stamp is only issued if
        // the reviewer read again at the end still matches.
        var storeStamp = stampNothingReady ? NothingReadyStoreStamp(transaction, jobId) : null;
        bool? reviewer = stampNothingReady ? NothingReadyReviewer(job) : null;
        var settings = ReadExportSettings(snapshot, transaction, jobId)
            ?? throw new InvalidDataException("Export is not configured for this job.");
        if (!settings.Enabled) throw new InvalidDataException("Export is turned off for this job.");

        var binding = ReadJobDestinationBinding(transaction, jobId);
        // A missing binding, a binding id that differs from the settings, or a binding that does
        // not fit the settings all mean a destination save was only partly applied.
        if (binding is null || binding.BindingId != settings.DestinationBindingId || !BindingFitsSettings(settings, binding))
        {
            throw new InvalidDataException(
                "The saved export destination changed incompletely. Open Export and save the destination again.");
        }

        var batchId = LatestBatchId(transaction, jobId);
        // No batch yet: the result is all zeros, changedAfterSnapshot stays false and no stamp is
        // produced.
        if (batchId is null)
        {
            transaction.Rollback();
            return new LocalExportEligibility(0, 0, Array.Empty<string>());
        }

        Phase("metadata-and-snapshot", 0);
        var batch = ReadReadinessBatch(transaction, jobId, batchId, confirmationProvenance.Proofs)
            ?? throw new InvalidDataException("The latest batch no longer exists.");
        Phase("hydrate-batch", batch.Documents.Count);
        var activeIds = ActiveDocumentIds(transaction, batchId);
        var returnedIds = ReturnedForReviewDocumentIds(transaction, batchId);
        var requested = requestedDocumentIds?.ToHashSet(StringComparer.Ordinal);
        // When the caller measured route receipts at a given revision, a different export truth
        // revision aborts, because the authorizations read next would not match that measurement.
        if (allowAutomaticRoutes && expectedAuthorizationRevision is not null
            && ReadExportTruthRevision(snapshot, transaction, jobId) != expectedAuthorizationRevision)
        {
            throw new InvalidOperationException("Ground truth changed after the route receipts were measured. Try again.");
        }

        IReadOnlyList<ExportRouteAuthorization> authorizations = allowAutomaticRoutes
            ? ReadExportRouteAuthorizations(snapshot, transaction, jobId)
            : Array.Empty<ExportRouteAuthorization>();
        var blockers = new List<string>();
        var eligible = 0;
        var eligibleIds = new List<string>();
        // Durable starts are only read for the continuous trigger; every other trigger passes an
        // empty list.
        IReadOnlyList<(string, long)> durableStarts = trigger == "continuous"
            ? ReadLatestDurableStarts(transaction, jobId, batchId)
            : Array.Empty<(string, long)>();
        // Destination holds apply only to content-central destinations. They map each local
        // document type id to its hold reason.
        var destinationHolds = applySavedDestinationHolds && binding.DestinationKind == "content-central"
            ? binding.DocumentTypes
                .Where(type => type.HoldReason is not null)
                .ToDictionary(type => type.LocalDocumentTypeId, type => type.HoldReason!, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        // Route holds map route key to message. Settings that yield no route holds give an empty
        // map.
        var routeHolds = applySavedDestinationHolds
            ? (WithRouteHolds(settings)?.RouteHolds ?? Array.Empty<ExportRouteHold>())
                .ToDictionary(hold => hold.RouteKey, hold => hold.Message, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);
        var routeHeld = new Dictionary<string, int>(StringComparer.Ordinal);
        var destinationHeld = 0;
        var destinationHeldByType = new Dictionary<string, int>(StringComparer.Ordinal);
        var toExceptions = 0;
        var exceptionIds = new List<string>();
        var missingPageImage = false;
        Phase("readiness-inputs", 0);
        // Inactive or unrequested documents are skipped and never counted. For an eligible
        // document with no exception, the checks run in order: exceptions rewrite, then route
        // hold, then destination hold. A held document becomes a blocker line and is not counted
        // as eligible.
        for (var index = 0; index < batch.Documents.Count; index++)
        {
            var document = batch.Documents[index];
            if (!activeIds.Contains(document.Id)) continue;
            if (requested is not null && !requested.Contains(document.Id)) continue;

            var assessment = AssessLocalExportEligibility(transaction, job, settings, binding, trigger, batchId,
                document, returnedIds.Contains(document.Id), authorizations, confirmationProvenance.Proofs, durableStarts);
            // When the job routes to exceptions, a document of a held type is reassessed into the
            // exceptions path first. If that assessment carries an exception, the route and
            // destination hold checks below no longer apply to it.
            if (assessment.Eligible && assessment.Exception is null && destinationHolds.Count > 0 && RoutesToExceptions(job))
            {
                var type = TypeOf(job, document);
                if (type is not null && destinationHolds.TryGetValue(type.Id, out var holdReason))
                {
                    assessment = ExceptionsAssessment(transaction, job, settings, batchId, assessment.Document,
                        ExceptionReasons.Route("destination-type-changed", holdReason));
                }
            }

            if (assessment.Eligible && assessment.Exception is null && routeHolds.Count > 0)
            {
                var route = settings.RouteFor(TypeOf(job, document)?.Id);
                if (route is not null && routeHolds.TryGetValue(route.Key, out var routeMessage))
                {
                    // Example: two documents held on route key "a" leave routeHeld["a"] at 2 and
                    // add two blocker lines.
                    routeHeld[route.Key] = routeHeld.GetValueOrDefault(route.Key) + 1;
                    blockers.Add(document.SourceName + ": " + routeMessage);
                    continue;
                }
            }

            if (assessment.Eligible && assessment.Exception is null && destinationHolds.Count > 0)
            {
                var type = TypeOf(job, document);
                if (type is not null && destinationHolds.TryGetValue(type.Id, out var holdReason))
                {
                    destinationHeld++;
                    destinationHeldByType[type.Id] = destinationHeldByType.GetValueOrDefault(type.Id) + 1;
                    blockers.Add(document.SourceName + ": " + holdReason);
                    continue;
                }
            }

            if (assessment.Eligible)
            {
                eligible++;
                eligibleIds.Add(document.Id);
                if (assessment.Exception is not null)
                {
                    toExceptions++;
                    exceptionIds.Add(document.Id);
                }
            }
            else
            {
                // An ineligible document on a content-central destination is also tallied as
                // destination held when its only blocker is exactly the unmatched-type message for
                // a content-central route. Its blocker line is still added below.
                if (binding.DestinationKind == "content-central" && assessment.Blockers.Count == 1)
                {
                    var type = TypeOf(job, document);
                    if (type is not null && settings.RouteFor(type.Id).Kind == "content-central"
                        && assessment.Blockers[0] == UnmatchedTypeBlocker(type.Name))
                    {
                        destinationHeld++;
                        destinationHeldByType[type.Id] = destinationHeldByType.GetValueOrDefault(type.Id) + 1;
                    }
                }

                // Once a missing page image has been found, later documents are not checked again;
                // the flag only blocks the stamp.
                if (stampNothingReady && !missingPageImage)
                {
                    missingPageImage = document.Pages.Any(page =>
                        assessment.Blockers.Contains(ExportReadinessEvaluator.MissingPageImageBlocker(page.Number)));
                }

                blockers.Add(document.SourceName + ": " + string.Join(" ", assessment.Blockers));
            }
        }

        // eligible plus blocker lines equals the number of documents assessed, because each
        // non-eligible document adds exactly one line.
        Phase("assess-documents", eligible + blockers.Count);
        // Ending the snapshot first lets the query below run outside it on the same connection, so
        // it reads the latest committed revision. A missing row reads as 0.
        transaction.Rollback();
        using (var command = snapshot.CreateCommand())
        {
            command.CommandText = "SELECT revision FROM suggestion_evidence_state WHERE job_id=$jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            var latestRevision = command.ExecuteScalar() is long revision ? revision : 0L;
            changedAfterSnapshot = latestRevision != evidenceRevision;
        }

        // A stamp requires stamping to be on, nothing eligible, no unavailable proofs, no missing
        // page image, and a reviewer unchanged since the start.
        if (storeStamp is not null && eligible == 0 && confirmationProvenance.Unavailable == 0 && !missingPageImage
            && NothingReadyReviewer(job) == reviewer)
        {
            stamp = new NothingReadyStamp(storeStamp, reviewer);
        }

        Phase("revision-recheck", 0);
        // Example: 3 eligible and 2 blocked documents give a total of 5 and an eligible count of
        // 3, with the 3 ids in EligibleDocumentIds.
        return new LocalExportEligibility(eligible + blockers.Count, eligible, blockers)
        {
            EligibleDocumentIds = eligibleIds,
            DestinationHeld = destinationHeld,
            DestinationHeldByType = destinationHeldByType,
            RouteHeld = routeHeld,
            ToExceptions = toExceptions,
            ExceptionDocumentIds = exceptionIds,
        };
    }

    /// <summary>
    /// Creates stored exports for the eligible documents and returns the blocker lines through the
    /// out parameter. Each expected value is checked by ReadFreezeReadSet on both reads. The method
    /// retries up to 16 times; when all attempts are used up, it throws an error chosen by the last
    /// cause.
    /// </summary>
    public IReadOnlyList<StoredExport> FreezeEligibleDocuments(
        string jobId,
        string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds,
        out IReadOnlyList<string> blockers,
        bool allowAutomaticRoutes = true,
        string? expectedAuthorizationRevision = null,
        int? expectedDestinationBindingRevision = null,
        string? expectedDestinationBindingId = null,
        long? expectedMaximumUploadBytes = null,
        IReadOnlyDictionary<string, string>? blockedDestinationDocumentTypes = null,
        long? expectedSettingsRevision = null,
        string? expectedPdfProfile = null,
        string? expectedTriggerMode = null,
        bool exceptionsOnly = false,
        IReadOnlyDictionary<string, string>? unavailableRoutes = null)
    {
        var phaseClock = Stopwatch.StartNew();
        var previousPhase = 0L;
        // Same timing log as the inspection phases, without a document count.
        void Phase(string phase)
        {
            var now = phaseClock.ElapsedMilliseconds;
            EngineLog.Write(
                $"@@EXPORT-FREEZE-PHASE@@ phase={EngineLogTerm.Word(phase)} " +
                $"duration_ms={now - previousPhase} elapsed_ms={now}");
            previousPhase = now;
        }

        if (!ExportVocabulary.TriggerModes.Contains(trigger)) throw new InvalidDataException("The export trigger is not supported.");

        // Records whether the most recent restart came from changed learned-lesson context; a name
        // reservation conflict leaves it false, since it was cleared before the conflict could
        // occur.
        var lessonPlanTruthRevision = false;
        // Each attempt restarts from scratch. Retries happen when the learned-lesson context or
        // evidence revision moved between the unlocked read and the transaction, or when name
        // reservation conflicts. After 16 attempts, the last cause chooses
        // the error.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            // The context key and evidence revision are read under the lock but outside any
            // transaction; the transaction below compares against them.
            string? lessonContextKey;
            long evidenceRevision;
            using (Enter("FreezeEligibleDocuments"))
            {
                lessonContextKey = HasScalarRecipeLessons(jobId)
                    ? ProductionLearningContextKey(jobId, null)
                    : null;
                evidenceRevision = ReadSuggestionEvidenceRevision(null, jobId);
            }

            RefreshScalarRecipeReadings(jobId, null, null);
            using var confirmationProvenance = CaptureExistingDocumentConfirmationProofs(jobId, requestedDocumentIds);
            Phase("confirmation-proofs");
            FreezeReadSet observed;
            using (Enter("FreezeEligibleDocuments"))
            {
                using (var transaction = _connection.BeginTransaction())
                {
                    // With no key seen earlier, lessons appearing since then force a retry.
                    // Otherwise a retry happens when the key or the evidence revision differs.
                    // Continuing leaves the using blocks, which disposes this transaction and the
                    // proof set.
                    var transactionContextKey = lessonContextKey is null
                        ? HasScalarRecipeLessons(jobId)
                        : lessonContextKey != ProductionLearningContextKey(jobId, transaction)
                            || evidenceRevision != ReadSuggestionEvidenceRevision(transaction, jobId);
                    if (transactionContextKey)
                    {
                        lessonPlanTruthRevision = true;
                        continue;
                    }

                    lessonPlanTruthRevision = false;

                    observed = ReadFreezeReadSet(transaction, jobId, trigger,
                        requestedDocumentIds, allowAutomaticRoutes, expectedAuthorizationRevision,
                        expectedDestinationBindingRevision, expectedDestinationBindingId, expectedMaximumUploadBytes,
                        blockedDestinationDocumentTypes, expectedSettingsRevision, expectedPdfProfile,
                        expectedTriggerMode, confirmationProvenance.Proofs, exceptionsOnly, unavailableRoutes);
                    // The first read only measures; it is rolled back so nothing is written before
                    // the external preflight.
                    transaction.Rollback();
                }
            }

            Phase("initial-read-set");
            // No batch means nothing to export and no blockers.
            if (observed.BatchId is null)
            {
                blockers = Array.Empty<string>();
                return Array.Empty<StoredExport>();
            }

            // File system work and page hashing happen outside the lock. The preflight holds its
            // page file leases until this attempt ends.
            using var freezeExternal = PrepareFreezeExternalState(observed, exceptionsOnly);
            Phase("external-preflight");
            // If every document is blocked, the blockers are returned without opening a write
            // transaction.
            if (observed.Documents.Count == 0)
            {
                blockers = observed.Blockers;
                return Array.Empty<StoredExport>();
            }

            try
            {
                using (Enter("FreezeEligibleDocuments"))
                {
                    using (DurableHandOff("export-freeze"))
                    {
                        // A non-deferred transaction inside the durable hand-off. The read set is
                        // recomputed here and must produce the same state token as the first read.
                        using var revalidationTransaction = _connection.BeginTransaction(deferred: false);
                        var latest = ReadFreezeReadSet(revalidationTransaction, jobId, trigger,
                            requestedDocumentIds, allowAutomaticRoutes, expectedAuthorizationRevision,
                            expectedDestinationBindingRevision, expectedDestinationBindingId, expectedMaximumUploadBytes,
                            blockedDestinationDocumentTypes, expectedSettingsRevision, expectedPdfProfile,
                            expectedTriggerMode, confirmationProvenance.Proofs, exceptionsOnly, unavailableRoutes);
                        // Both tokens are decoded from hex and compared byte for byte. Tokens of
                        // different lengths compare unequal, and text that is not valid hex
                        // throws.
                        if (!CryptographicOperations.FixedTimeEquals(
                                Convert.FromHexString(observed.StateToken), Convert.FromHexString(latest.StateToken)))
                        {
                            throw new InvalidOperationException(
                                "The job, destination, document, or page changed while export was preparing it. Try export again.");
                        }

                        Phase("revalidate-read-set");
                        // The leased page files must still match what the preflight hashed;
                        // otherwise the attempt fails instead of retrying.
                        if (!freezeExternal.PagesUnchanged())
                            throw new InvalidOperationException(
                                "The job, destination, document, or page changed while export was preparing it. Try export again.");
                        // Writes use the revalidated read set together with the names and page
                        // hashes from the preflight.
                        var createdExports = CommitFreezeReadSet(revalidationTransaction, latest, freezeExternal, trigger);
                        revalidationTransaction.Commit();
                        Phase("commit");
                        blockers = latest.Blockers;
                        return createdExports;
                    }
                }
            }
            catch (FreezeNameReservationConflictException)
            {
                // A name reservation conflict restarts the whole attempt from the context read.
                continue;
            }
        }

        // The last cause chooses the message: changing learned readings or changing names.
        if (lessonPlanTruthRevision)
            throw new InvalidOperationException(
                "The documents' learned readings kept changing while export was preparing them. Try export again.");
        throw new IOException("Document names kept changing while export was preparing them. Try export again.");
    }

    /// <summary>
    /// Returns the source name of the newest active row for the document (highest rowid), or null
    /// when there is none.
    /// </summary>
    internal string? ExportDocumentSourceName(string jobId, string documentId)
    {
        using (Enter("ExportDocumentSourceName"))
        {
            using (var command = _connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT source_name FROM batch_documents\n" +
                    "WHERE job_id=$job AND document_id=$document AND workflow_state='active'\n" +
                    "ORDER BY rowid DESC LIMIT 1;";
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$document", documentId);
                return command.ExecuteScalar() as string;
            }
        }
    }

    /// <summary>
    /// Checks every folder, the filing plan and PDF profile support, then picks export names and
    /// opens and hashes each page. The open page streams pass to the returned preflight. If any
    /// step throws, every stream opened so far is closed.
    /// </summary>
    private FreezeExternalPreflight PrepareFreezeExternalState(FreezeReadSet observed, bool exceptionsOnly = false)
    {
        BeforeFreezeExternalPreflightForTests?.Invoke(observed.Job.Id);
        var routed = observed.Settings.TypeRoutes.Count > 0;

        // Only an unrouted filesystem destination validates its single root, which must be set
        // here; exceptions-only runs skip it.
        if (!exceptionsOnly && !routed && observed.Settings.DestinationKind == "filesystem")
        {
            FileSystemExportAdapter.ValidateRoot(observed.Settings.DestinationRoot!, "export folder");
        }

        if (!exceptionsOnly && routed)
        {
            // One check per distinct route key, covering name-filed routes of documents without an
            // exception. Cloud routes have their folder created before validation.
            foreach (var route in observed.Documents
                .Where(document => document.Exception is null && document.Route is not null)
                .Select(document => document.Route!).Where(route => route.FilesByName)
                .DistinctBy(route => route.Key, StringComparer.Ordinal))
            {
                var routeRoot = RouteNameRoot(observed.Settings, route, observed.Job.Id);
                if (route.Kind == "cloud") Directory.CreateDirectory(routeRoot);
                FileSystemExportAdapter.ValidateRoot(routeRoot, "export folder");
            }
        }
        // The backup copy folder is validated on every run, exceptions-only included, falling back
        // to the default root when none is set.
        FileSystemExportAdapter.ValidateRoot(
            observed.Settings.LocalStoreRoot ?? DefaultExportedStoreRoot(), "backup copy folder");
        if (observed.Settings.PdfProfile == "pdfa-2u" && !PdfAValidator.IsAvailable)
        {
            throw new InvalidDataException(
                "PDF/A-2u cannot export until the archival validator is installed.");
        }

        // When routed, only name-filed types are validated. Any diagnostic with error severity
        // aborts, with all messages joined into one.
        if (observed.Settings.DestinationKind == "filesystem" || routed)
        {
            var diagnostics = FilingPlanEvaluator.ValidatePlan(
                routed ? FilingPlanEvaluator.Restrict(observed.Settings.FilingPlan,
                    ExportTypeRoutes.NameFiledTypeIds(observed.Settings, observed.Job)) : observed.Settings.FilingPlan, observed.Job);
            if (diagnostics.Any(item => item.Severity == "error"))
            {
                throw new InvalidDataException(string.Join(" ",
                    diagnostics.Select(item => item.Message)));
            }
        }

        var preparedLease = new List<FileStream>();
        try
        {
            // Names are reserved per scope: the reservation scope and the folder key joined by a
            // NUL character, compared ignoring case. Each chosen name is added, so later documents
            // in the same scope see earlier picks. Example: two documents in one folder both
            // rooted "Invoice" leave "Invoice" reserved for the second.
            var reservedNamesByScope = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var preparedDocuments = new List<PreparedFreezeDocument>(observed.Documents.Count);
            foreach (var document in observed.Documents)
            {
                var matchKey = ReservationFolderKey(document.Filing.LogicalFolders);
                var scope = $"{document.ReservationScope}\0{matchKey}";
                if (!reservedNamesByScope.TryGetValue(scope, out var reservedForFolder))
                {
                    reservedForFolder = new HashSet<string>(
                        document.ReservedNameKeys, StringComparer.OrdinalIgnoreCase);
                    reservedNamesByScope.Add(scope, reservedForFolder);
                }
                else
                {
                    reservedForFolder.UnionWith(document.ReservedNameKeys);
                }
                // A fresh empty set for each document, handed to name selection and stored with
                // the prepared document.
                var peerLocalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var exportName = SelectPreflightName(document.Filing, document.NameRoot,
                    reservedForFolder, peerLocalNames);
                reservedForFolder.Add(exportName.ResolvedBaseName);
                var stagedAssets = new List<ExportPageAsset>(document.Document.Pages.Count);
                foreach (var page in document.Document.Pages)
                {
                    // Each page is opened with a limit of 512 MiB (536,870,912 bytes), and the
                    // lease stays open past this method.
                    var lease = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(
                        page.PreviewPath, 512L * 1024 * 1024,
                        () => BeforeFreezePageLeafOpenForTests?.Invoke(page.PreviewPath));
                    preparedLease.Add(lease);
                    var length = lease.Length;
                    // Hashes from the stream's current position to its end, in lowercase hex.
                    var sha256 = Convert.ToHexString(SHA256.HashData(lease)).ToLowerInvariant();
                    // A length that differs after hashing means the file changed mid-read, so the
                    // hash cannot be trusted.
                    if (lease.Length != length)
                    {
                        throw new IOException($"Page {page.Number} changed while export was reading it.");
                    }
                    stagedAssets.Add(new ExportPageAsset(page.Number, length, sha256));
                }
                preparedDocuments.Add(new PreparedFreezeDocument(
                    document.DocumentId, exportName, stagedAssets, peerLocalNames));
            }
            // The list now belongs to the preflight, which is disposed by the caller's using.
            return new FreezeExternalPreflight(preparedDocuments, preparedLease);
        }
        catch
        {
            // Closes every page stream opened before the failure, then rethrows it.
            foreach (var opened in preparedLease)
            {
                opened.Dispose();
            }
            throw;
        }
    }
    /// <summary>
    /// Confirmation proofs for the job's active documents confirmed whole (only the requested ones
    /// when a list is given), each held over the page files it measured, so an export matches the
    /// bytes behind a document against its own confirmation. A document whose pages cannot be
    /// held is counted as unavailable.
    /// </summary>
    private DocumentConfirmationProofSet CaptureExistingDocumentConfirmationProofs(
        string jobId, IReadOnlyCollection<string>? requestedDocumentIds)
    {
        // The job is read once here and used for every proof capture below.
        var job = ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
        var requested = requestedDocumentIds?.ToHashSet(StringComparer.Ordinal);
        // Invalid document JSON counts as not confirmed. Rows come in rowid order, and the
        // requested filter is applied in code rather than in SQL.
        var confirmed = ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT batch_id, document_id FROM batch_documents
                WHERE job_id = $jobId AND workflow_state = 'active'
                  AND CASE WHEN json_valid(document_json)
                           THEN COALESCE(json_extract(document_json, '$.confirmedAsWhole'), 0) ELSE 0 END = 1
                ORDER BY rowid;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            var rows = new List<(string BatchId, string DocumentId)>();
            while (reader.Read())
                if (requested is null || requested.Contains(reader.GetString(1)))
                    rows.Add((reader.GetString(0), reader.GetString(1)));
            return rows;
        });
        var proofs = new List<DocumentConfirmationProof>();
        var unavailable = 0;
        try
        {
            foreach (var (batchId, documentId) in confirmed)
            {
                // A document that can no longer be read is skipped without counting as
                // unavailable.
                if (GetBatchDocument(jobId, batchId, documentId) is not { } document) continue;
                // A document whose proof cannot be taken counts as unavailable. Any unavailable
                // count stops the inspection from issuing a nothing-ready stamp.
                if (TryCaptureDocumentConfirmationProof(job, document, false) is { } proof) proofs.Add(proof);
                else unavailable++;
            }
        }
        catch
        {
            // Proofs already taken hold page files until the set owns them.
            foreach (var proof in proofs) proof.Dispose();
            throw;
        }
        // From here the set owns the proofs and disposes them together.
        var set = new DocumentConfirmationProofSet(proofs) { Unavailable = unavailable };
        AfterConfirmationProofsCapturedForTests?.Invoke(jobId);
        return set;
    }
}
