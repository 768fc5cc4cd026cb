/*
 * Gathers everything one export freeze needs inside the caller's transaction. It fails early when
 * the job, its export settings or its destination binding is missing, turned off or out of step,
 * or differs from the values the caller expected. It then walks the latest batch's active
 * documents, assesses each one and gives each eligible document a name root, a reservation scope
 * and the names already reserved there. Documents that are ineligible or held by the destination
 * become blocker lines instead. All of it is packed into an envelope, and the state token computed
 * over that envelope is returned with the read set.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Thrown as InvalidOperationException when an expected value has moved. A missing or broken
    /// configuration throws InvalidDataException instead.
    /// </summary>
    private const string FreezeSettingsMovedMessage =
        "The job, destination, document, or page changed while export was preparing it. Try export again.";

    /// <summary>
    /// What one freeze reads under <paramref name="transaction"/>: the job, its export settings and destination,
    /// the latest batch's documents ready to freeze (each with its filing, name root, reservation scope and the
    /// names already reserved there), a blocker line for each one held, and a state token over all of it.
    /// The expected values are what the caller measured its destination against; any that moved refuses the
    /// freeze. A job with no batch yet reads with a null batch id and no documents.
    /// </summary>
    private FreezeReadSet ReadFreezeReadSet(
        SqliteTransaction transaction, string jobId, string trigger,
        IReadOnlyCollection<string>? requestedDocumentIds, bool allowAutomaticRoutes,
        string? expectedAuthorizationRevision, int? expectedDestinationBindingRevision,
        string? expectedDestinationBindingId, long? expectedMaximumUploadBytes,
        IReadOnlyDictionary<string, string>? blockedDestinationDocumentTypes, long? expectedSettingsRevision,
        string? expectedPdfProfile, string? expectedTriggerMode,
        IReadOnlyDictionary<string, DocumentConfirmationProof> confirmationProofs, bool exceptionsOnly,
        IReadOnlyDictionary<string, string>? unavailableRoutes)
    {
        var connection = transaction.Connection!;
        var job = ReadJob(transaction, jobId);
        if (job is null || IsDeletedJob(transaction, jobId)) throw new InvalidDataException("That job no longer exists.");
        var settings = ReadExportSettings(connection, transaction, jobId)
            ?? throw new InvalidDataException("Export is not configured for this job.");
        if (!settings.Enabled) throw new InvalidDataException("Export is turned off for this job.");
        var binding = ReadJobDestinationBinding(transaction, jobId);
        // The binding must exist, must be the one the settings name and must fit those settings;
        // otherwise the two are out of step.
        if (binding is null || binding.BindingId != settings.DestinationBindingId || !BindingFitsSettings(settings, binding))
        {
            throw new InvalidDataException(
                "The saved export destination changed incompletely. Open Export and save the destination again.");
        }

        // Each expected value is compared only when the caller supplied it, and a null skips that
        // check. For example, an expected settings revision of 7 against a stored revision of 8
        // throws.
        if ((expectedSettingsRevision is { } settingsRevision && settings.Revision != settingsRevision)
            || (expectedPdfProfile is not null && settings.PdfProfile != expectedPdfProfile)
            || (expectedTriggerMode is not null && settings.TriggerMode != expectedTriggerMode)
            || (expectedDestinationBindingId is not null && binding.BindingId != expectedDestinationBindingId)
            || (expectedDestinationBindingRevision is { } bindingRevision && binding.BindingRevision != bindingRevision))
        {
            throw new InvalidOperationException(FreezeSettingsMovedMessage);
        }

        // The truth revision is checked only when automatic routes are allowed, because only then
        // are route authorizations read.
        if (allowAutomaticRoutes && expectedAuthorizationRevision is not null
            && ReadExportTruthRevision(connection, transaction, jobId) != expectedAuthorizationRevision)
        {
            throw new InvalidOperationException("Ground truth changed after the route receipts were measured. Try again.");
        }

        IReadOnlyList<ExportRouteAuthorization> authorizations = allowAutomaticRoutes
            ? ReadExportRouteAuthorizations(connection, transaction, jobId)
            : Array.Empty<ExportRouteAuthorization>();
        var destinationConnection = string.IsNullOrWhiteSpace(binding.ConnectionId)
            ? null : ReadDestinationConnection(transaction, binding.ConnectionId);
        var batchId = LatestBatchId(transaction, jobId);
        var batch = batchId is null ? null : ReadReadinessBatch(transaction, jobId, batchId, confirmationProofs);
        // With no batch, the token is still computed over an envelope holding the job, settings,
        // binding and authorizations, so the token covers them too.
        if (batchId is null || batch is null)
        {
            var empty = new FreezeStateEnvelope(job, settings, binding, destinationConnection!, batchId!, batch!,
                [], [], authorizations, [], []);
            return new FreezeReadSet(job, settings, binding, destinationConnection!, null!, [], [],
                ComputeFreezeStateToken(transaction, jobId, null, empty));
        }

        var activeIds = ActiveDocumentIds(transaction, batchId);
        var returnedIds = ReturnedForReviewDocumentIds(transaction, batchId);
        var requested = requestedDocumentIds?.ToHashSet(StringComparer.Ordinal);
        // Durable starts are read only for the continuous trigger. Every other trigger gives the
        // assessment an empty list.
        IReadOnlyList<(string, long)> durableStarts = trigger == "continuous"
            ? ReadLatestDurableStarts(transaction, jobId, batchId)
            : Array.Empty<(string, long)>();
        var documents = new List<FreezeDocumentRead>();
        var states = new List<FreezeDocumentState>();
        var blockers = new List<string>();
        foreach (var document in batch.Documents)
        {
            // A document that is not active is skipped without a blocker line. So is a document
            // outside a non-null requested set, so an empty requested set selects nothing.
            if (!activeIds.Contains(document.Id)) continue;
            if (requested is not null && !requested.Contains(document.Id)) continue;
            var assessment = AssessLocalExportEligibility(transaction, job, settings, binding, trigger, batchId,
                document, returnedIds.Contains(document.Id), authorizations, confirmationProofs, durableStarts);
            // An exceptions-only freeze sends the documents routed to exceptions and leaves the rest as they are.
            if (exceptionsOnly && !(assessment.Eligible && assessment.Exception is not null)) continue;
            // An ineligible document adds one line: its source name, a colon, and then its
            // blockers joined by spaces.
            if (!assessment.Eligible)
            {
                blockers.Add(document.SourceName + ": " + string.Join(" ", assessment.Blockers));
                continue;
            }

            var schema = assessment.Schema!;
            var route = settings.RouteFor(schema.Id);
            // The destination holds are checked only for documents that are not routed to
            // exceptions.
            if (assessment.Exception is null && HeldByDestination(schema, route) is { } held)
            {
                blockers.Add(document.SourceName + ": " + held);
                continue;
            }

            // The name root and kind are picked in this order: the exceptions root on the
            // filesystem; then, when any type routes exist, the route's root, with the filesystem
            // kind if the route files by name and the route's own kind otherwise; then the
            // destination root for a filesystem destination; and finally the local store root or
            // the default root, with the destination kind.
            var (nameRoot, kind) = assessment.Exception is not null ? (settings.ExceptionsRoot!, "filesystem")
                : settings.TypeRoutes.Count > 0
                    ? (RouteNameRoot(settings, route, jobId), route.FilesByName ? "filesystem" : route.Kind)
                    : settings.DestinationKind == "filesystem"
                        ? (settings.DestinationRoot, "filesystem")
                        : (settings.LocalStoreRoot ?? DefaultExportedStoreRoot(), settings.DestinationKind);
            // The scope comes from the kind, the job and the root. The names already reserved in
            // that scope for the filing's logical folders are read along with the document.
            var scope = NameReservationScope(kind, jobId, nameRoot);
            documents.Add(new FreezeDocumentRead(document.Id, schema, assessment.Document, assessment.Filing!,
                nameRoot, scope, ReadReservedNameKeys(transaction, scope, assessment.Filing!.LogicalFolders))
            {
                Exception = assessment.Exception,
                Route = route,
            });
            // Each state repeats the document's entry without its reserved names or route, and is
            // used only for the token's envelope.
            states.Add(new FreezeDocumentState(document.Id, schema, assessment.Document, assessment.Filing!,
                nameRoot, scope, assessment.Exception));
        }

        // Active and returned ids are sorted ordinally, so the envelope does not depend on the
        // order in which the sets iterate.
        var envelope = new FreezeStateEnvelope(job, settings, binding, destinationConnection!, batchId, batch,
            [.. activeIds.Order(StringComparer.Ordinal)], [.. returnedIds.Order(StringComparer.Ordinal)],
            authorizations, states, blockers);
        return new FreezeReadSet(job, settings, binding, destinationConnection!, batchId, documents, blockers,
            ComputeFreezeStateToken(transaction, jobId, batchId, envelope));

        // The holds the caller's destination preflight named: a route it found unusable and a document type the
        // destination refuses. (The upload limit it measured is applied to the rendered PDF at delivery.)
        string? HeldByDestination(JobDocumentTypeDefinition schema, ExportResolvedRoute route)
        {
            // An unavailable route is checked before a refused document type, so its message is
            // the one used when both apply.
            if (unavailableRoutes is not null && unavailableRoutes.TryGetValue(route.Key, out var unavailable))
                return unavailable;
            if (blockedDestinationDocumentTypes is not null
                && blockedDestinationDocumentTypes.TryGetValue(schema.Id, out var refused))
                return refused;
            return null;
        }
    }
}
