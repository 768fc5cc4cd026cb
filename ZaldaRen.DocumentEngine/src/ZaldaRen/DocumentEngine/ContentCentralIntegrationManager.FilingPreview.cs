/*
 * Builds and checks filing previews for a job bound to a Content Central catalog, and decides
 * whether the job's own filing rules can be reproduced there. For previews, the job binding and
 * its saved connection are validated first. The catalog is then read before and after per-type
 * previews are rendered in parallel, and the result is returned only when both reads show the same
 * revision. The compatibility helpers score, normalize or replace a DocumentFilingRule under
 * Content Central's token, length and item-count limits. The rest of the file rechecks or looks up
 * connections and bound jobs, and shuts down pending credential-cleanup work on Dispose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.DocumentEngine.Core;
using static ZaldaRen.DocumentEngine.ContentCentralRemoteText;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Returns previews that all belong to one catalog revision, with up to two render passes; the
    /// bound catalog id and both revisions are taken from the final read.
    /// </summary>
    private async Task<ContentCentralFilingPreviewSet> PreviewBoundCatalogFilingCoreAsync(
        string jobId,
        CancellationToken cancellationToken)
    {
        // A missing binding means the job was never connected; a binding that exists is still
        // checked field by field below.
        JobDestinationBinding binding = _store.GetJobDestinationBinding(jobId)
            ?? throw new InvalidDataException("This job is not connected to Content Central yet.");
        if (!string.Equals(binding.JobId, jobId, StringComparison.Ordinal) ||
            !string.Equals(binding.DestinationKind, "content-central", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(binding.ConnectionId) ||
            string.IsNullOrWhiteSpace(binding.RemoteCatalogId) ||
            !Guid.TryParse(binding.RemoteCatalogId, out _))
        {
            throw new InvalidDataException("This job does not have a complete Content Central catalog binding.");
        }
        // The null check comes before the Select in the same short-circuit chain, so the duplicate
        // count never dereferences a null entry. Ids that differ only in letter case count as
        // duplicates.
        if (binding.DocumentTypes is null || binding.DocumentTypes.Count == 0 ||
            binding.DocumentTypes.Any(value => value is null || !Guid.TryParse(value.RemoteDocumentTypeId, out _)) ||
            binding.DocumentTypes.Select(value => value.RemoteDocumentTypeId).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                binding.DocumentTypes.Count)
        {
            throw new InvalidDataException("This job's Content Central document-type binding is invalid.");
        }
        // The connection must be the same kind and carry the server instance recorded in the
        // binding, compared without case.
        DestinationConnection connection = RequireConnection(binding.ConnectionId);
        if (!string.Equals(connection.Kind, "content-central", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(binding.ServerInstanceId) ||
            !connection.ServerInstanceId.Equals(binding.ServerInstanceId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("This job's Content Central binding belongs to a different server.");
        }
        // The key is only used to build the client; the finally block resets this local on every
        // exit path, including failures.
        string apiKey = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            using ContentCentralClient client = _clientFactory(
                connection.BaseUrl,
                apiKey,
                TimeSpan.FromSeconds(90));
            // The capabilities' Limits are reused for every catalog validation in both passes.
            ContentCentralCapabilities capabilities = await RequirePinnedServerAsync(
                connection,
                client,
                cancellationToken);
            // A revision change during rendering gets one retry; a second change falls through to
            // the throw after the loop.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                ContentCentralCatalogDefinition before = await client.GetCatalogAsync(
                    binding.RemoteCatalogId,
                    cancellationToken);
                // Both the generic catalog checks and the binding-specific checks run on each
                // read, so the renderer can rely on every bound type existing in before.
                ValidateCatalogDefinition(before, capabilities.Limits);
                ValidateBoundPreviewCatalog(binding, before);
                IReadOnlyList<ContentCentralFilingPreview> previews = await RenderBoundFilingPreviewsAsync(
                    client,
                    binding,
                    before,
                    cancellationToken);
                ContentCentralCatalogDefinition after = await client.GetCatalogAsync(
                    binding.RemoteCatalogId,
                    cancellationToken);
                ValidateCatalogDefinition(after, capabilities.Limits);
                ValidateBoundPreviewCatalog(binding, after);
                // Identical id, schema revision and filing revision on both sides means no
                // previews were rendered against a catalog that changed mid-pass.
                if (SameCatalogRevision(before, after))
                {
                    return new ContentCentralFilingPreviewSet(
                        binding.RemoteCatalogId,
                        after.Catalog.SchemaRevision,
                        after.Catalog.FilingRevision,
                        previews);
                }
            }
            throw new InvalidDataException(
                "Content Central changed this catalog while its filing examples were being prepared. Wait for catalog changes to finish, then try again.");
        }
        finally
        {
            apiKey = string.Empty;
        }
    }

    /// <summary>
    /// Runs a small worker pool that claims type indices from a shared counter and stores each
    /// preview at its claimed index, so output order matches binding order. With 5 bound types and
    /// a parallelism of 3, three workers claim 0, 1 and 2, then 3 and 4, and each exits on the next
    /// claim (5, 6 or 7).
    /// </summary>
    private async Task<IReadOnlyList<ContentCentralFilingPreview>> RenderBoundFilingPreviewsAsync(
        ContentCentralClient client,
        JobDestinationBinding binding,
        ContentCentralCatalogDefinition catalog,
        CancellationToken cancellationToken)
    {
        // Lookups below rely on ValidateBoundPreviewCatalog having confirmed every bound type id
        // is present; ToDictionary throws if the catalog repeats an id in any letter case.
        Dictionary<string, ContentCentralDocumentTypeDefinition> remoteTypes = catalog.DocumentTypes
            .ToDictionary(value => value.Id, StringComparer.OrdinalIgnoreCase);
        ContentCentralFilingPreview[] previews = new ContentCentralFilingPreview[binding.DocumentTypes.Count];
        // Starts at -1 so the first Interlocked.Increment yields index 0.
        int nextIndex = -1;
        // Shared running total of characters across all previews, updated atomically inside the
        // validator.
        long aggregateCharacters = 0;
        Exception failure = null;
        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        IEnumerable<Task> workers = Enumerable.Range(
                0,
                Math.Min(_boundPreviewParallelism, binding.DocumentTypes.Count))
            .Select(async _ =>
            {
                try
                {
                    while (true)
                    {
                        attempt.Token.ThrowIfCancellationRequested();
                        int index = Interlocked.Increment(ref nextIndex);
                        if (index >= binding.DocumentTypes.Count) break;
                        DestinationTypeBinding typeBinding = binding.DocumentTypes[index];
                        ContentCentralFilingPreview preview;
                        try
                        {
                            preview = await client.PreviewFilingAsync(
                                binding.RemoteCatalogId,
                                BuildDirectFilingPreviewRequest(
                                    typeBinding,
                                    remoteTypes[typeBinding.RemoteDocumentTypeId]),
                                attempt.Token);
                        }
                        catch (HttpRequestException ex) when (
                            ex.StatusCode == HttpStatusCode.UnprocessableContent ||
                            ex.StatusCode == HttpStatusCode.Conflict)
                        {
                            throw new InvalidDataException(
                                "That filing example needs information this bound catalog cannot provide. Re-check this job's Content Central type and folder/name pairings.",
                                ex);
                        }
                        long updatedAggregate = ValidateAndAccumulateDirectFilingPreview(
                            preview,
                            typeBinding.RemoteDocumentTypeId,
                            ref aggregateCharacters);
                        previews[index] = preview;
                        // Each valid preview adds more than zero characters (a non-empty GUID id
                        // plus a filename), so once the total equals the maximum any further
                        // preview would overflow it. The remaining workers are stopped, and any
                        // unfilled slot is then reported below.
                        if (updatedAggregate == MaximumBoundPreviewCharacters)
                        {
                            attempt.Cancel();
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // Only the first exception is kept; later ones from workers that were already
                    // running are dropped.
                    Interlocked.CompareExchange(ref failure, ex, null);
                    attempt.Cancel();
                }
            })
            .ToArray();
        // Every worker catches all exceptions itself, so WhenAll completes without faulting and
        // failures are surfaced only through failure.
        await Task.WhenAll(workers);
        // ExceptionDispatchInfo rethrows the worker's exception with its original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        cancellationToken.ThrowIfCancellationRequested();
        // A null slot means a worker stopped before storing that index, for example after the
        // limit cancellation above.
        return previews.Select(value => value ??
            throw new InvalidDataException("Content Central did not return every bound filing preview.")).ToList();
    }

    /// <summary>
    /// Rejects a read whose catalog id differs from the binding or whose revisions are blank, and
    /// any binding that names a document type the catalog no longer lists.
    /// </summary>
    private static void ValidateBoundPreviewCatalog(
        JobDestinationBinding binding,
        ContentCentralCatalogDefinition catalog)
    {
        if (!catalog.Catalog.Id.Equals(binding.RemoteCatalogId, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(catalog.Catalog.SchemaRevision) ||
            string.IsNullOrWhiteSpace(catalog.Catalog.FilingRevision))
        {
            throw new InvalidDataException("Content Central returned an incomplete bound catalog definition.");
        }
        HashSet<string> available = catalog.DocumentTypes
            .Select(value => value.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (binding.DocumentTypes.Any(value => !available.Contains(value.RemoteDocumentTypeId)))
        {
            throw new InvalidDataException("A Content Central document type bound to this job is no longer available.");
        }
    }

    /// <summary>
    /// Catalog ids compare without case, but revision strings must match exactly.
    /// </summary>
    private static bool SameCatalogRevision(
        ContentCentralCatalogDefinition before,
        ContentCentralCatalogDefinition after) =>
        before.Catalog.Id.Equals(after.Catalog.Id, StringComparison.OrdinalIgnoreCase) &&
        before.Catalog.SchemaRevision.Equals(after.Catalog.SchemaRevision, StringComparison.Ordinal) &&
        before.Catalog.FilingRevision.Equals(after.Catalog.FilingRevision, StringComparison.Ordinal);

    /// <summary>
    /// Sends synthetic values only for fields that the remote filing actually references and that
    /// the binding delivers. For folder items [field A] and file items [field A, field B], where B
    /// is in a line-item group and both are delivered, the request carries values [A] and one row
    /// [B].
    /// </summary>
    private static ContentCentralFilingPreviewRequest BuildDirectFilingPreviewRequest(
        DestinationTypeBinding typeBinding,
        ContentCentralDocumentTypeDefinition remoteType)
    {
        List<string> referencedFields = remoteType.Filing.FolderItems
            .Concat(remoteType.Filing.FileItems)
            .Where(value => value.Kind == "field")
            .Select(value => value.FieldId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // ToDictionary throws if the remote type repeats a field id in any letter case.
        Dictionary<string, ContentCentralFieldDefinition> fieldsById = remoteType.Fields
            .ToDictionary(value => value.Id, StringComparer.OrdinalIgnoreCase);
        if (referencedFields.Any(value => !fieldsById.ContainsKey(value)))
        {
            throw new InvalidDataException(
                $"{remoteType.Name}'s filing in Content Central uses a field that is no longer available.");
        }
        HashSet<string> deliveredFields = typeBinding.Fields
            .Where(value => value.DeliverValue)
            .Select(value => value.RemoteFieldId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<ContentCentralTypedValue> values = [];
        List<ContentCentralTypedValue> rows = [];
        // Iteration follows referencedFields, so folder-referenced fields come before file-only
        // ones.
        foreach (string fieldId in referencedFields.Where(deliveredFields.Contains))
        {
            ContentCentralFieldDefinition field = fieldsById[fieldId];
            ContentCentralTypedValue value = SyntheticTypedValue(field);
            if (field.LineItemGroupId is null) values.Add(value);
            else rows.Add(value);
        }
        // When no line-item field is delivered the row list is empty, not a single empty row.
        return new ContentCentralFilingPreviewRequest(
            remoteType.Id,
            values,
            rows.Count == 0 ? [] : [new ContentCentralLineItemRow(rows)]);
    }

    /// <summary>
    /// Produces one fixed sample per value type; any type not listed, including text, goes through
    /// SyntheticText with the field's name, maximum length and choices.
    /// </summary>
    private static ContentCentralTypedValue SyntheticTypedValue(ContentCentralFieldDefinition field) =>
        new(
            field.Id,
            field.ValueType,
            field.ValueType switch
            {
                "date" => "2026-01-15",
                "decimal" => 1250.00m,
                "integer" => 1001L,
                _ => SyntheticText(field.Name, field.MaximumLength, field.Choices),
            });

    /// <summary>
    /// Checks one preview's shape and size, then adds its character count to the shared total and
    /// returns the new total. Counting happens in a local first, so a preview over the maximum on
    /// its own never touches the shared total. Example: with the total 100 below the maximum, a
    /// 150-character preview pushes it 50 over and throws.
    /// </summary>
    internal static long ValidateAndAccumulateDirectFilingPreview(
        ContentCentralFilingPreview preview,
        string expectedDocumentTypeId,
        ref long aggregateCharacters)
    {
        long characters = 0;
        // The response must echo the expected, non-empty type GUID and stay within 32 folders, 100
        // diagnostics, a 1024-character filename, 1024-character folders and 2000-character
        // diagnostics.
        if (preview is null ||
            !Guid.TryParse(preview.ExternalDocumentTypeId, out Guid responseType) ||
            responseType == Guid.Empty ||
            !preview.ExternalDocumentTypeId.Equals(expectedDocumentTypeId, StringComparison.OrdinalIgnoreCase) ||
            preview.LogicalFolders is null ||
            preview.LogicalFolders.Count > 32 ||
            preview.Diagnostics is null ||
            preview.Diagnostics.Count > 100 ||
            !ContentCentralRemoteText.IsRequired(preview.Filename, 1024) ||
            !ContentCentralRemoteText.TryAccumulateRequired(
                preview.LogicalFolders,
                1024,
                ref characters,
                MaximumBoundPreviewCharacters) ||
            !ContentCentralRemoteText.TryAccumulateRequired(
                preview.Diagnostics,
                2000,
                ref characters,
                MaximumBoundPreviewCharacters))
        {
            throw new InvalidDataException("Content Central returned an invalid direct filing preview.");
        }
        // The id and filename lengths are added after the list counts, so the per-preview check
        // covers every string returned.
        characters += preview.ExternalDocumentTypeId.Length + preview.Filename.Length;
        if (characters > MaximumBoundPreviewCharacters)
        {
            throw new InvalidDataException("Content Central returned an invalid direct filing preview.");
        }
        // Interlocked.Add gives concurrent workers one consistent running total; the returned
        // value lets the caller detect that the maximum has been reached exactly.
        long aggregate = Interlocked.Add(ref aggregateCharacters, characters);
        if (aggregate > MaximumBoundPreviewCharacters)
        {
            throw new InvalidDataException("Content Central returned filing examples that are too large.");
        }
        return aggregate;
    }

    /// <summary>Tests one saved connection through the bounded Content Central discovery path.</summary>
    public Task<DestinationConnection> RecheckConnectionAsync(
        string connectionId,
        CancellationToken cancellationToken) =>
        WithOperatorFailureAsync(
            RunWithinDeadlineAsync(
                _connectionDeadline,
                cancellationToken,
                RecheckTimeoutMessage,
                token => RecheckConnectionCoreAsync(connectionId, token, cancellationToken),
                false),
            () => HostOfConnection(connectionId),
            cancellationToken);

    /// <summary>
    /// Reloads the connection and confirms that its credential reference (exact match), server
    /// instance and remote connection id (both without case) are still what the check started with.
    /// string.Equals lets a null remote connection id match null.
    /// </summary>
    private DestinationConnection RequireCurrentRecheckConnection(
        string connectionId,
        string expectedCredentialReference,
        string expectedServerInstanceId,
        string expectedRemoteConnectionId)
    {
        DestinationConnection connection = _store.GetDestinationConnection(connectionId)
            ?? throw new InvalidDataException("That Content Central connection no longer exists.");
        if (!connection.CredentialReference.Equals(expectedCredentialReference, StringComparison.Ordinal) ||
            !connection.ServerInstanceId.Equals(expectedServerInstanceId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                connection.RemoteConnectionId,
                expectedRemoteConnectionId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The Content Central connection changed while it was being checked. Try again.");
        }
        return connection;
    }

    /// <summary>Returns the job already assigned to a bound catalog (null when none).</summary>
    public CatalogBackedJobSummary FindCatalogBackedJob(string connectionId, string catalogId)
    {
        // The catalog id must be a GUID before any lookup; the search is scoped to the
        // connection's server instance, so the same catalog id on another server does not match.
        if (!Guid.TryParse(catalogId, out _)) throw new InvalidDataException("The Content Central catalog identity is invalid.");
        DestinationConnection connection = RequireConnection(connectionId);
        (string jobId, string documentName)? found = _store.FindJobBoundToCatalog(connection.ServerInstanceId, catalogId);
        return found is { } value ? new CatalogBackedJobSummary(value.jobId, value.documentName) : null;
    }

    /// <summary>Waits for pending API-key cleanup and owns the remaining retry task.</summary>
    public void Dispose()
    {
        // Exchange makes Dispose run once; later calls return immediately.
        if (Interlocked.Exchange(ref _credentialCleanupDisposed, 1) != 0) return;
        // The shutdown token is cancelled before waiting on the retry task so that task can end
        // early; its OperationCanceledException is swallowed here, while other exceptions
        // propagate out of Dispose.
        _credentialCleanupShutdown.Cancel();
        AfterCredentialCleanupShutdownCancellationForTests?.Invoke();
        Task retry;
        // The retry task is read under its gate so a concurrent assignment is either fully seen or
        // not seen.
        lock (_credentialCleanupRetryGate)
            retry = _credentialCleanupRetry;
        if (retry is not null)
        {
            try { retry.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { }
        }

        // Holding the drain gate keeps the snapshot and the clears below consistent with other
        // users of the retained maps.
        lock (_credentialCleanupDrainGate)
        {
            List<CredentialCleanupFailure> snapshot = [.. _retainedCredentialCleanup.Values];
            if (snapshot.Count > 0)
            {
                bool released;
                try
                {
                    // Tries to record the pending failures with the store; on failure or exception
                    // they are handed to the next manager instead.
                    released = _store.TryRecordCredentialCleanupFailuresForShutdown(
                        snapshot,
                        CredentialCleanupShutdownGateWait,
                        100);
                }
                catch (Exception ex)
                {
                    released = false;
                    // Only the exception type name is written to the log.
                    EngineLog.Write($"Protected credential cleanup shutdown release was deferred after {EngineLogTerm.Word(ex.GetType().Name)}.");
                }
                if (!released)
                {
                    bool manager;
                    try
                    {
                        _store.RetainCredentialCleanupFailuresForNextManager(snapshot);
                        manager = true;
                    }
                    catch (Exception ex)
                    {
                        manager = false;
                        EngineLog.Write($"Protected credential cleanup manager handoff was deferred after {EngineLogTerm.Word(ex.GetType().Name)}.");
                    }
                    // The in-memory maps are cleared only when one of the two hand-offs succeeded;
                    // otherwise the entries stay retained.
                    if (manager)
                    {
                        _retainedCredentialCleanup.Clear();
                        _retainedCredentialCleanupOrder.Clear();
                    }
                }
                else
                {
                    _retainedCredentialCleanup.Clear();
                    _retainedCredentialCleanupOrder.Clear();
                }
            }
        }
        // The shutdown source is disposed last, after the retry task it cancelled has finished.
        _credentialCleanupShutdown.Dispose();
    }

    /// <summary>
    /// Visits every token of every folder segment and of the base name without stopping early, so
    /// usesOptionalField is reported even when an earlier token already failed. A rule is
    /// incompatible on: a separator or literal over 200 characters; an unknown token kind; an
    /// unknown, line-item, document-type or not visible-name-safe field; an optional field; a date
    /// without one of the five formats; a format on a non-date field; or more than 100 compiled
    /// items.
    /// </summary>
    private static ContentCentralFilingCompatibilityResult ContentCentralFilingCompatibility(
        DocumentFilingRule rule,
        JobDocumentTypeDefinition type)
    {
        // Field ids match exactly here, while field kinds below compare without case.
        Dictionary<string, JobFieldDefinition> fieldsById = type.Fields.ToDictionary(
            value => value.Id,
            StringComparer.Ordinal);
        bool usesOptionalField = false;
        bool compatible = true;
        foreach (FilingExpression expression in rule.FolderSegments.Append(rule.PreferredBaseName))
        {
            if (expression.Separator.Length > 200) compatible = false;
            foreach (FilingToken token in expression.Parts)
            {
                if (token.Kind is not ("document-type" or "literal" or "field")) compatible = false;
                if (token.Kind == "literal" && (token.Literal?.Length ?? 0) > 200) compatible = false;
                if (token.Kind != "field") continue;
                if (token.FieldId is null || !fieldsById.TryGetValue(token.FieldId, out JobFieldDefinition field) ||
                    field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) ||
                    field.Kind.Equals("document-type", StringComparison.OrdinalIgnoreCase) ||
                    !FilingPlanEvaluator.IsVisibleNameSafe(field))
                {
                    compatible = false;
                    continue;
                }
                if (!field.Required)
                {
                    compatible = false;
                    usesOptionalField = true;
                }
                if (field.Kind.Equals("date", StringComparison.OrdinalIgnoreCase) &&
                    string.IsNullOrWhiteSpace(token.Format)) compatible = false;
                if (field.Kind.Equals("date", StringComparison.OrdinalIgnoreCase) &&
                    token.Format is not ("yyyy" or "yyyy-MM" or "yyyy-MM-dd" or "MM" or "dd")) compatible = false;
                if (!field.Kind.Equals("date", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(token.Format)) compatible = false;
            }
        }
        // Item counts are measured after expansion, so a date format counts as several items (see
        // CompiledExpressionItemCount).
        if (CompiledFolderItemCount(rule) > 100 ||
            CompiledExpressionItemCount(rule.PreferredBaseName) > 100) compatible = false;
        return new ContentCentralFilingCompatibilityResult(compatible, usesOptionalField);
    }

    // A date field without a selected format is given yyyy-MM-dd explicitly. The caller warns.
    private static DocumentFilingRule NormalizeContentCentralDates(
        DocumentFilingRule rule,
        JobDocumentTypeDefinition type,
        out bool changed)
    {
        // Field ids match exactly, as in the compatibility check.
        Dictionary<string, JobFieldDefinition> fields = type.Fields.ToDictionary(
            value => value.Id,
            StringComparer.Ordinal);
        bool normalizedDate = false;
        // Only field tokens that point to a known date field with a blank format are rewritten; a
        // date token already using yyyy, or any other token, is returned as is.
        FilingToken Normalize(FilingToken token)
        {
            if (token.Kind != "field" || token.FieldId is null ||
                !fields.TryGetValue(token.FieldId, out JobFieldDefinition field) ||
                !field.Kind.Equals("date", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(token.Format))
                return token;
            normalizedDate = true;
            return token with { Format = "yyyy-MM-dd" };
        }
        // The rule is always rebuilt with new part lists; callers use changed, not reference
        // equality, to tell whether a date was filled in.
        DocumentFilingRule normalized = rule with
        {
            FolderSegments = rule.FolderSegments.Select(expression =>
                expression with { Parts = expression.Parts.Select(Normalize).ToList() }).ToList(),
            PreferredBaseName = rule.PreferredBaseName with
            {
                Parts = rule.PreferredBaseName.Parts.Select(Normalize).ToList(),
            },
        };
        changed = normalizedDate;
        return normalized;
    }

    /// <summary>
    /// Builds a fallback rule from the first required, visible-name-safe field of each kind date,
    /// identifier and text, skipping line-item and document-type fields. With all three present,
    /// the folders are [document type] and [date as yyyy-MM], and the filename is
    /// text_date_identifier with the date as yyyy-MM-dd. That compiles to 5 folder items and 9
    /// filename items.
    /// </summary>
    private static DocumentFilingRule ContentCentralSafeRule(JobDocumentTypeDefinition type)
    {
        List<JobFieldDefinition> concrete = type.Fields
            .Where(field => field.Required &&
                !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase) &&
                !field.Kind.Equals("document-type", StringComparison.OrdinalIgnoreCase) &&
                FilingPlanEvaluator.IsVisibleNameSafe(field))
            .ToList();
        JobFieldDefinition date = concrete.FirstOrDefault(field =>
            field.Kind.Equals("date", StringComparison.OrdinalIgnoreCase));
        JobFieldDefinition identifier = concrete.FirstOrDefault(field =>
            field.Kind.Equals("identifier", StringComparison.OrdinalIgnoreCase));
        JobFieldDefinition text = concrete.FirstOrDefault(field =>
            field.Kind.Equals("text", StringComparison.OrdinalIgnoreCase));
        List<FilingExpression> folders = [new FilingExpression(
            [new FilingToken("document-type", null, null, null, null)], "")];
        if (date is not null)
        {
            folders.Add(new FilingExpression(
                [FieldToken(date, "yyyy-MM")], ""));
        }
        List<FilingToken> filenameParts = [];
        if (text is not null) filenameParts.Add(FieldToken(text, null));
        if (date is not null) filenameParts.Add(FieldToken(date, "yyyy-MM-dd"));
        if (identifier is not null) filenameParts.Add(FieldToken(identifier, null));
        // With none of the three kinds available, the filename falls back to the document type
        // alone.
        if (filenameParts.Count == 0) filenameParts.Add(new FilingToken("document-type", null, null, null, null));
        return new DocumentFilingRule(
            type.Id,
            folders,
            new FilingExpression(filenameParts, "_"));
    }

    /// <summary>
    /// The optional-field wording is chosen when the compatibility check saw an optional field;
    /// otherwise the limits wording is used.
    /// </summary>
    private static string ContentCentralCompatibilityWarning(string documentTypeName, bool usesOptionalField) =>
        usesOptionalField
            ? $"Content Central adjusted {documentTypeName} filing to use only fields that must have a value. Optional fields were left out so missing values cannot create broken folders or filenames. Review the example before using this proposal; the job's saved folder naming was not changed."
            : $"Content Central adjusted {documentTypeName} filing to fit its folder and filename limits. Review the example before using this proposal; the job's saved folder naming was not changed.";

    private static string ContentCentralDateNormalizationWarning(string documentTypeName) =>
        $"Content Central will format dates without a selected format in {documentTypeName} as yyyy-MM-dd so the proposed filing result matches ZaldaRen. Review the exact example before using this proposal.";

    /// <summary>
    /// Adds one item for each boundary between folder segments; checked arithmetic turns an
    /// overflow into an OverflowException. Segments [document type] and [date yyyy-MM] give 1 + 3 +
    /// 1 = 5.
    /// </summary>
    private static int CompiledFolderItemCount(DocumentFilingRule rule) =>
        checked(rule.FolderSegments.Sum(CompiledExpressionItemCount) + Math.Max(0, rule.FolderSegments.Count - 1));

    private static int CompiledExpressionItemCount(
        FilingExpression expression)
    {
        // yyyy-MM counts as 3 items and yyyy-MM-dd as 5; every other token counts as 1.
        int count = expression.Parts.Sum(token =>
            token.Kind == "field"
                ? token.Format switch { "yyyy-MM" => 3, "yyyy-MM-dd" => 5, _ => 1 }
                : 1);
        // A non-empty separator adds one item between each pair of parts, so text, date yyyy-MM-dd
        // and identifier joined by "_" give 1 + 5 + 1 + 2 = 9.
        if (!string.IsNullOrEmpty(expression.Separator))
            count = checked(count + Math.Max(0, expression.Parts.Count - 1));
        return count;
    }

    /// <summary>
    /// Checks the plan's input bounds, then throws all error-severity plan diagnostics joined into
    /// one message. It then requires every non-archived document type to have a compatible rule. No
    /// date normalization is applied here, so a date token without a format fails.
    /// </summary>
    internal static void ValidateContentCentralFilingCompatibility(
        FilingPlan filingPlan,
        JobDefinition job)
    {
        FilingPlanEvaluator.ValidateInputBounds(filingPlan);
        List<string> diagnostics = FilingPlanEvaluator.ValidatePlan(filingPlan, job)
            .Where(value => value.Severity == "error")
            .Select(value => value.Message)
            .ToList();
        if (diagnostics.Count > 0) throw new InvalidDataException(string.Join(" ", diagnostics));
        // ToDictionary throws if two rules share a document type id.
        Dictionary<string, DocumentFilingRule> rules = filingPlan.Rules.ToDictionary(
            value => value.DocumentTypeId,
            StringComparer.Ordinal);
        foreach (JobDocumentTypeDefinition type in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            if (!rules.TryGetValue(type.Id, out DocumentFilingRule rule) || !ContentCentralFilingCompatibility(
                    rule,
                    type).Compatible)
            {
                throw new InvalidDataException(
                    $"{type.Name} is named in a way Content Central can't reproduce exactly. Change its naming in File naming, then try again.");
            }
        }
    }
}
