/*
 * Turns a remote catalog definition into a new local job with a destination binding, and prepares
 * proposals that bind an existing job to a remote catalog. CreateCatalogBackedJobAsync reads the
 * catalog under a deadline and checks permissions, revisions and size. It then sorts each remote
 * document type's fields into captured top-level fields, one line-items field whose columns carry
 * captured grouped fields, and remote-only bindings that deliver nothing, and size-checks the
 * result as JSON before the store saves it. ProposeExistingCatalogBindingAsync registers a
 * proposal intent and runs the core under a proposal deadline. The core either saves a pending
 * proposal built from a provisioning plan, or cancels the intent and returns the failure as a
 * blocker.
 */
using System.Data;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Imports Content Central catalogs as ZaldaRen jobs and proposes bindings of existing jobs
/// to Content Central catalogs.
/// </summary>
internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    private const int DefaultBoundPreviewParallelism = 4;
    private const int CredentialCleanupBatchSize = 100;
    private const int MaximumRetainedCredentialCleanupClaims = 100;
    private const int RetainedCredentialCleanupBatchSize = 25;
    private const int CredentialCleanupShutdownBusyTimeoutMilliseconds = 100;
    private const long MaximumBoundPreviewCharacters = 2_000_000;
    /// <summary>
    /// Limits for one import, enforced in ValidateSupportedCatalogImportSize; the document-type and
    /// field limits are reused by ValidateMappingChoices as caps on a mapping selection.
    /// </summary>
    private const int MaximumSupportedCatalogImportDocumentTypes = 500;
    private const int MaximumSupportedCatalogImportFields = 10_000;
    private const int MaximumSupportedCatalogImportChoices = 100_000;
    private const long MaximumSupportedCatalogImportChoiceCharacters = 4_000_000;
    /// <summary>
    /// 15 * 1024 * 1024 is 15,728,640 bytes of UTF-8 JSON, the ceiling checked by
    /// ValidateSupportedCatalogImportPayload.
    /// </summary>
    private const int MaximumSupportedCatalogImportPayloadBytes = 15 * 1024 * 1024;
    private const string RecheckTimeoutMessage =
        "Content Central did not finish checking the connection in time. Try again.";

    private readonly DocumentStore _store;
    private readonly IContentCentralCredentialStore _credentials;
    private readonly Func<string, string, TimeSpan, ContentCentralClient> _clientFactory;
    private readonly TimeSpan _boundPreviewDeadline;
    private readonly TimeSpan _connectionDeadline;
    private readonly TimeSpan _proposalDeadline;
    private readonly TimeSpan _applyDeadline;
    private readonly TimeSpan _applyDispatchLease;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly int _boundPreviewParallelism;
    private readonly TimeSpan _credentialCleanupRetryDelay;
    private Task? _credentialCleanupRetry;
    private int _credentialCleanupDisposed;

    public async Task<CatalogBackedJobResult> CreateCatalogBackedJobAsync(
        string connectionId,
        string catalogId,
        string jobName,
        string? acknowledgedBoundJobId,
        CancellationToken cancellationToken)
    {
        // The name is trimmed before its length is measured, so padding does not count: "
        // Invoices  " is 8 characters, and whitespace-only names are rejected. The trimmed form is
        // the one stored on the job.
        if (string.IsNullOrWhiteSpace(jobName) || jobName.Trim().Length > 160)
        {
            throw new InvalidDataException(
                "Enter a job name of 160 characters or fewer.");
        }
        // The connection is resolved before the catalog read, and its ConnectionId and
        // ServerInstanceId later go into the binding.
        DestinationConnection connection = RequireConnection(connectionId);
        ContentCentralCatalogDefinition catalog = await ReadCatalogWithinDeadlineAsync(
            connectionId,
            catalogId,
            cancellationToken);
        // All catalog checks run before any local id is generated or anything is built, so a
        // refused catalog leaves nothing behind.
        if (!catalog.Catalog.CanAddDocuments)
        {
            throw new InvalidDataException("This connection cannot add documents to that catalog.");
        }
        if (catalog.DocumentTypes.Count == 0)
        {
            throw new InvalidDataException("That catalog does not have any document types to import.");
        }
        // This check is what makes the null-forgiving reads of both revisions in the binding below
        // hold.
        if (string.IsNullOrWhiteSpace(catalog.Catalog.SchemaRevision) ||
            string.IsNullOrWhiteSpace(catalog.Catalog.FilingRevision))
        {
            throw new InvalidDataException(
                "Content Central returned an incomplete catalog definition. Refresh the connection or update the server.");
        }
        // One document type without add permission refuses the whole import rather than importing
        // the rest.
        if (catalog.DocumentTypes.Any(value => !value.CanAddDocuments))
        {
            throw new InvalidDataException("This connection cannot add every document type in that catalog.");
        }
        ValidateSupportedCatalogImportSize(catalog);

        // One timestamp serves as created and updated time for the job, the binding and the new
        // job stance.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        List<string> warnings = [];
        List<DestinationTypeBinding> typeBindings = [];
        List<JobDocumentTypeDefinition> localTypes = [];
        foreach (ContentCentralDocumentTypeDefinition remoteType in catalog.DocumentTypes)
        {
            // A fresh GUID in "N" format (32 hex digits) per type, so importing the same catalog
            // twice yields unrelated local ids.
            string localTypeId = $"type_{Guid.NewGuid():N}";
            List<JobFieldDefinition> localFields = [];
            List<DestinationFieldBinding> fieldBindings = [];
            // This first pass takes only top-level fields; fields with a LineItemGroupId are
            // handled after it.
            foreach (ContentCentralFieldDefinition remoteField in remoteType.Fields.Where(value => value.LineItemGroupId is null))
            {
                // A field is captured only when it is extractable and its ValueOwner equals
                // "zaldaren" in any letter case; every other field is bound under a "remote:"
                // id and does not deliver a value.
                if (!remoteField.Extractable ||
                    !remoteField.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase))
                {
                    // A field that is required and owned by ZaldaRen but cannot be captured
                    // would leave delivery with no value, so the import stops here before the
                    // warning is added.
                    RefuseRequiredUnsentCaptureField(remoteType, remoteField);
                    warnings.Add(
                        $"{remoteType.Name} · {remoteField.Name} stays controlled by Content Central.");
                    // Remote-only top-level bindings pass false with a null order in the sixth and
                    // seventh positions, where grouped bindings pass true and their LineItemOrder,
                    // and false as the last argument, where captured bindings pass true.
                    fieldBindings.Add(new DestinationFieldBinding(
                        localTypeId,
                        "remote:" + remoteField.Id,
                        remoteField.Id,
                        remoteField.ValueType,
                        remoteField.ValueOwner,
                        false,
                        null,
                        remoteField.Required,
                        remoteField.Multiple,
                        remoteField.MaximumLength,
                        remoteField.DecimalPlaces,
                        remoteField.Choices,
                        false));
                    continue;
                }
                // Support checks run only for captured fields; fields left with the remote side
                // skip them.
                EnsureSupportedCaptureField(remoteType, remoteField);
                string localFieldId = $"field_{Guid.NewGuid():N}";
                // localFields.Count is read before the add, so fields are numbered 0, 1, 2 in the
                // order they are captured.
                localFields.Add(new JobFieldDefinition(
                    localFieldId,
                    remoteField.Name,
                    null,
                    LocalFieldKind(remoteField),
                    remoteField.Required,
                    true,
                    false,
                    DescribeConstraints(remoteField),
                    remoteField.Multiple,
                    localFields.Count));
                // The binding reuses localFieldId, which pairs this binding with the job field
                // just added.
                fieldBindings.Add(new DestinationFieldBinding(
                    localTypeId,
                    localFieldId,
                    remoteField.Id,
                    remoteField.ValueType,
                    remoteField.ValueOwner,
                    false,
                    null,
                    remoteField.Required,
                    remoteField.Multiple,
                    remoteField.MaximumLength,
                    remoteField.DecimalPlaces,
                    remoteField.Choices,
                    true));
            }

            // Grouped fields are never top-level fields: the captured ones are bound to one
            // ZaldaRen line-items field, one column each.
            List<ContentCentralFieldDefinition> nonGroupFields = remoteType.Fields
                .Where(value => value.LineItemGroupId is not null)
                .ToList();
            // Captured grouped fields are sorted by LineItemOrder so their column bindings follow
            // the remote order.
            List<ContentCentralFieldDefinition> remoteLineFields = nonGroupFields
                .Where(value => value.Extractable &&
                    value.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase))
                .OrderBy(value => value.LineItemOrder)
                .ToList();
            EnsureSingleCaptureLineItemGroup(remoteType, remoteLineFields);
            if (remoteLineFields.Count > 0)
            {
                // Each type gets at most one line-items field, however many columns it has. It is
                // required when any of its columns is required, and it is numbered after every
                // top-level field.
                string lineFieldId = $"field_{Guid.NewGuid():N}";
                localFields.Add(new JobFieldDefinition(
                    lineFieldId,
                    "Line items",
                    "line-items",
                    "line-items",
                    remoteLineFields.Any(value => value.Required),
                    true,
                    false,
                    "Rows are delivered to the bound Content Central line-item fields.",
                    false,
                    localFields.Count));
                // An ordinal set of column names, so two remote fields resolving to the same
                // column stop the import instead of overwriting each other.
                HashSet<string> deliveredColumns = new(StringComparer.Ordinal);
                foreach (ContentCentralFieldDefinition remoteField in remoteLineFields)
                {
                    EnsureSupportedCaptureField(remoteType, remoteField);
                    string? candidateColumn = LineItemColumn(remoteField.Name);
                    // LineItemColumn returns null for a name with no usable column, and that
                    // refuses the whole import.
                    if (candidateColumn is null)
                    {
                        throw new InvalidDataException(
                            remoteType.Name + " has a line-item field ZaldaRen cannot represent safely: "
                            + remoteField.Name + ".");
                    }
                    EnsureCompatibleLineItemValueType(remoteType, remoteField, candidateColumn);
                    if (!deliveredColumns.Add(candidateColumn))
                    {
                        throw new InvalidDataException(
                            remoteType.Name + " has more than one line-item field that maps to "
                            + candidateColumn + ". Rename or remove the duplicate in Content Central.");
                    }
                    // The local id is the line-items field id, a colon and the column, so a column
                    // named qty binds as lineFieldId + ":qty".
                    fieldBindings.Add(new DestinationFieldBinding(
                        localTypeId,
                        lineFieldId + ":" + candidateColumn,
                        remoteField.Id,
                        remoteField.ValueType,
                        remoteField.ValueOwner,
                        true,
                        remoteField.LineItemOrder,
                        remoteField.Required,
                        remoteField.Multiple,
                        remoteField.MaximumLength,
                        remoteField.DecimalPlaces,
                        remoteField.Choices,
                        true));
                }
            }
            // The grouped fields left out of the captured list get the same treatment as
            // remote-only top-level fields: refusal when required and locally owned, otherwise a
            // warning and a non-delivering "remote:" binding.
            foreach (ContentCentralFieldDefinition remoteField in nonGroupFields
                .Where(value => !value.Extractable ||
                    !value.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase)))
            {
                RefuseRequiredUnsentCaptureField(remoteType, remoteField);
                warnings.Add(remoteType.Name + " · " + remoteField.Name + " stays controlled by Content Central.");
                fieldBindings.Add(new DestinationFieldBinding(
                    localTypeId,
                    "remote:" + remoteField.Id,
                    remoteField.Id,
                    remoteField.ValueType,
                    remoteField.ValueOwner,
                    true,
                    remoteField.LineItemOrder,
                    remoteField.Required,
                    remoteField.Multiple,
                    remoteField.MaximumLength,
                    remoteField.DecimalPlaces,
                    remoteField.Choices,
                    false));
            }
            // Warnings reported by the remote type and by each of its fields, grouped ones
            // included, are prefixed with the type name and, for fields, the field name.
            warnings.AddRange(remoteType.Warnings.Select(value => $"{remoteType.Name}: {value}"));
            warnings.AddRange(remoteType.Fields.SelectMany(field =>
                field.Warnings.Select(value => $"{remoteType.Name} · {field.Name}: {value}")));
            // localTypes.Count before the add gives each type its position in catalog order.
            localTypes.Add(new JobDocumentTypeDefinition(
                localTypeId,
                remoteType.Name,
                null,
                "Imported from " + catalog.Catalog.Name + "; ZaldaRen learns how to recognize it from confirmed documents.",
                "active",
                0,
                localTypes.Count,
                localFields));
            typeBindings.Add(new DestinationTypeBinding(
                localTypeId,
                remoteType.Id,
                remoteType.Name,
                fieldBindings));
        }

        string jobId = $"job_{Guid.NewGuid():N}";
        JobDefinition localJob = new(
            jobId,
            jobName.Trim(),
            "Uses the existing " + catalog.Catalog.Name + " catalog in Content Central.",
            "#087f9c",
            "content-central",
            "active",
            0,
            now,
            now,
            localTypes,
            "automatic",
            null,
            null,
            null,
            null,
            null,
            null,
            DocumentStore.NewJobStance(null, null, now));
        JobDestinationBinding binding = new(
            "",
            jobId,
            "content-central",
            connection.ConnectionId,
            catalog.Catalog.Id,
            catalog.Catalog.Name,
            connection.ServerInstanceId,
            "destination",
            "destination",
            catalog.Catalog.SchemaRevision!,
            catalog.Catalog.FilingRevision!,
            0,
            "connected",
            typeBindings,
            now,
            now);
        // Ordinal Distinct keeps the first occurrence of each warning in order, so identical
        // messages, such as repeated field names within a type, appear once.
        List<string> reviewWarnings = warnings.Distinct(StringComparer.Ordinal).ToList();
        CatalogBackedJobResult result = new(localJob, binding, reviewWarnings);
        // The payload check comes before the store call, so an oversized result is refused without
        // saving anything.
        ValidateSupportedCatalogImportPayload(result);
        return _store.CreateCatalogBackedJob(
            localJob,
            binding,
            reviewWarnings,
            acknowledgedBoundJobId);
    }

    /// <summary>
    /// Throws only when a field is both required and owned by the local side; optional fields and
    /// remote-owned required fields pass.
    /// </summary>
    private static void RefuseRequiredUnsentCaptureField(
        ContentCentralDocumentTypeDefinition remoteType,
        ContentCentralFieldDefinition remoteField)
    {
        if (remoteField.Required &&
            remoteField.ValueOwner.Equals("zaldaren", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                remoteType.Name + " · " + remoteField.Name + " is required but is not mapped.");
        }
    }

    internal static void ValidateSupportedCatalogImportSize(ContentCentralCatalogDefinition catalog)
    {
        // Bound the size of one imported catalog so the created job stays predictable to
        // store and return.
        long totalFields = catalog.DocumentTypes.Sum(value => (long)value.Fields.Count);
        long totalChoices = catalog.DocumentTypes
            .SelectMany(value => value.Fields)
            .Sum(value => (long)value.Choices.Count);
        long totalChoiceCharacters = catalog.DocumentTypes
            .SelectMany(value => value.Fields)
            .SelectMany(value => value.Choices)
            .Sum(value => (long)value.Length);
        // Any single limit exceeded refuses the import, for example 501 document types even with
        // few fields.
        if (catalog.DocumentTypes.Count > MaximumSupportedCatalogImportDocumentTypes ||
            totalFields > MaximumSupportedCatalogImportFields ||
            totalChoices > MaximumSupportedCatalogImportChoices ||
            totalChoiceCharacters > MaximumSupportedCatalogImportChoiceCharacters)
        {
            throw new InvalidDataException(
                $"That catalog is too large to turn into one ZaldaRen job safely. This release supports up to {MaximumSupportedCatalogImportDocumentTypes:N0} document types, {MaximumSupportedCatalogImportFields:N0} fields, {MaximumSupportedCatalogImportChoices:N0} choices, and {MaximumSupportedCatalogImportChoiceCharacters:N0} choice characters in one imported catalog.");
        }
    }

    internal static void ValidateSupportedCatalogImportPayload(CatalogBackedJobResult result)
    {
        // JSON escaping can expand text, so measure the serialized result before returning it.
        JsonSerializerOptions options = new(JsonSerializerDefaults.Web);
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(result, options);
        if (serialized.LongLength > MaximumSupportedCatalogImportPayloadBytes)
        {
            throw new InvalidDataException(
                "That catalog's ZaldaRen job would be too large to save and return safely. Reduce its fields, choices, or warning text, then try again.");
        }
    }

    public Task<ContentCentralBindingProposal> ProposeExistingCatalogBindingAsync(
        string jobId,
        string connectionId,
        string catalogId,
        IReadOnlyList<ContentCentralMappingChoice>? choices,
        CancellationToken cancellationToken)
    {
        // Each call of this overload gets a new "D"-format GUID, so every call is its own proposal
        // intent.
        return ProposeExistingCatalogBindingAsync(
            jobId, connectionId, catalogId, choices, Guid.NewGuid().ToString("D"), cancellationToken);
    }

    public Task<ContentCentralBindingProposal> ProposeExistingCatalogBindingAsync(
        string jobId,
        string connectionId,
        string catalogId,
        IReadOnlyList<ContentCentralMappingChoice>? choices,
        string proposalIntentId,
        CancellationToken cancellationToken)
    {
        // The intent is registered before the deadline-bound work starts; the core cancels it when
        // validation fails.
        _store.BeginContentCentralProposalIntent(jobId, connectionId, proposalIntentId);
        // HostOfConnection is passed as a lambda, so the host is looked up only when
        // WithOperatorFailureAsync invokes it. The core receives the token that
        // RunWithinDeadlineAsync hands it, not the caller's token directly.
        return WithOperatorFailureAsync(RunWithinDeadlineAsync(
                _proposalDeadline,
                cancellationToken,
                "Content Central did not finish preparing the setup proposal in time. Nothing was applied; try again.",
                token => ProposeExistingCatalogBindingCoreAsync(
                    jobId,
                    connectionId,
                    catalogId,
                    choices,
                    proposalIntentId,
                    token),
                false), () => HostOfConnection(connectionId), cancellationToken);
    }

    private async Task<ContentCentralBindingProposal> ProposeExistingCatalogBindingCoreAsync(
        string jobId,
        string connectionId,
        string catalogId,
        IReadOnlyList<ContentCentralMappingChoice>? choices,
        string proposalIntentId,
        CancellationToken cancellationToken)
    {
        // SingleOrDefault finds the job by exact id; when ContentCentralView yields null, the job
        // is reported as gone.
        JobDefinition job = _store.ContentCentralView(_store.ListJobs().SingleOrDefault(value => value.Id == jobId))
            ?? throw new InvalidDataException("That job no longer exists.");
        // Choices are validated before filtering, so a choice for an archived or unknown type must
        // still be well formed and still counts toward the limits before it is dropped.
        ValidateMappingChoices(choices);
        // Mapping choices only apply to the job's document types that are not archived.
        if (choices is not null)
        {
            HashSet<string> centralTypeIds = job.DocumentTypes
                .Where(type => type.Status != "archived")
                .Select(type => type.Id).ToHashSet(StringComparer.Ordinal);
            // Choices naming a type the job does not have, or one that is archived, are removed
            // here.
            choices = choices.Where(choice => centralTypeIds.Contains(choice.LocalDocumentTypeId)).ToList();
        }
        DestinationConnection connection = RequireConnection(connectionId);
        ContentCentralCatalogDefinition catalog = await ReadCatalogWithinDeadlineAsync(
            connectionId,
            catalogId,
            cancellationToken);
        // Only InvalidDataException becomes a proposal with blockers; cancellation and other
        // exceptions propagate to the caller.
        try
        {
            JobDestinationBinding binding = BuildExistingCatalogBinding(
                job,
                connection,
                catalog,
                _store.GetJobDestinationBinding(job.Id),
                choices);
            IntegrationProvisioningRequest request = CompileExistingCatalogRequest(job, catalog, binding);
            ContentCentralProvisioningPlan plan = await CreatePlanAsync(
                connectionId,
                request,
                cancellationToken);
            // The plan is checked on its own and then against the request it came from.
            // Cancellation is checked last, so a cancelled request does not save a pending
            // proposal.
            ValidateProvisioningPlan(plan, false);
            ValidateProvisioningPlanForRequest(plan, request, false);
            cancellationToken.ThrowIfCancellationRequested();
            // The pending proposal keeps the request, the binding and a job fingerprint taken in
            // "bind-existing" mode alongside the plan and intent id.
            _store.SavePendingContentCentralProposal(
                jobId,
                connectionId,
                plan,
                sourceFilingPlan: null,
                sourceJobFingerprint: ProvisioningSourceFingerprint(job, "bind-existing", null),
                sourceProvisioningRequest: request,
                sourceDestinationBinding: binding,
                proposalIntentId: proposalIntentId);
            IReadOnlyList<ContentCentralMappingDecision> decisions = BuildMappingDecisions(
                job, catalog, binding, choices);
            return new ContentCentralBindingProposal(binding, plan.Blockers, plan, decisions);
        }
        catch (InvalidDataException ex)
        {
            // On failure the intent is cancelled. The proposal returns a null binding and plan,
            // the message as its only blocker, and decisions built without a binding.
            _store.CancelContentCentralProposalIntent(jobId, connectionId, proposalIntentId);
            return new ContentCentralBindingProposal(
                null,
                new[] { ex.Message },
                null,
                BuildMappingDecisions(job, catalog, null, choices));
        }
    }

    internal static void ValidateMappingChoices(IReadOnlyList<ContentCentralMappingChoice>? choices)
    {
        // Validate the choices up front so a malformed ID or a duplicate document type is
        // reported as an invalid selection.
        if (choices is null)
        {
            return;
        }
        // The count limit is checked before the per-choice loop, so an oversized list fails
        // without inspecting entries.
        if (choices.Count > MaximumSupportedCatalogImportDocumentTypes)
        {
            throw new InvalidDataException(
                $"A Content Central mapping can contain at most {MaximumSupportedCatalogImportDocumentTypes} document types.");
        }
        HashSet<string> typeIds = new(StringComparer.Ordinal);
        int totalFields = 0;
        foreach (ContentCentralMappingChoice choice in choices)
        {
            // Conditions short-circuit in order, so Add records an id only for a non-null choice
            // with a usable id. Ids compare ordinally, so "A" and "a" are distinct, and an empty
            // GUID counts as invalid.
            if (choice is null || string.IsNullOrWhiteSpace(choice.LocalDocumentTypeId) ||
                choice.LocalDocumentTypeId.Length > 256 ||
                !typeIds.Add(choice.LocalDocumentTypeId) ||
                !Guid.TryParse(choice.RemoteDocumentTypeId, out Guid remoteTypeId) ||
                remoteTypeId == Guid.Empty || choice.Fields is null)
            {
                throw new InvalidDataException("The Content Central mapping selection is invalid.");
            }
            // Comparing against the remaining allowance avoids overflowing the running total: with
            // 9,990 fields already counted, a choice with 11 fields fails because 11 > 10.
            if (choice.Fields.Count > MaximumSupportedCatalogImportFields - totalFields)
            {
                throw new InvalidDataException(
                    $"A Content Central mapping can contain at most {MaximumSupportedCatalogImportFields} fields in total.");
            }
            totalFields += choice.Fields.Count;
            // A field entry may have a null value; a non-null value must parse as a non-empty
            // GUID, and keys must be non-blank and at most 256 characters.
            if (choice.Fields.Any(field =>
                    string.IsNullOrWhiteSpace(field.Key) ||
                    field.Key.Length > 256 ||
                    field.Value is not null
                        && (!Guid.TryParse(field.Value, out Guid remoteFieldId)
                            || remoteFieldId == Guid.Empty)))
            {
                throw new InvalidDataException("The Content Central mapping selection is invalid.");
            }
        }
    }

    private IntegrationProvisioningRequest CompileExistingCatalogRequest(
        JobDefinition job,
        ContentCentralCatalogDefinition catalog,
        JobDestinationBinding binding)
    {
        List<IntegrationProposedDocumentType> documentTypes = [];
        foreach (JobDocumentTypeDefinition localType in job.DocumentTypes
            .Where(value => value.Status != "archived"))
        {
            // Single throws unless the binding has exactly one entry per non-archived local type,
            // and the catalog exactly one remote type with that id, compared ignoring case.
            DestinationTypeBinding typeBinding = binding.DocumentTypes
                .Single(value => value.LocalDocumentTypeId == localType.Id);
            ContentCentralDocumentTypeDefinition remoteType = catalog.DocumentTypes
                .Single(value => value.Id.Equals(typeBinding.RemoteDocumentTypeId, StringComparison.OrdinalIgnoreCase));
            List<IntegrationProposedField> fields = [];
            // Maps each remote field id, ignoring case, to its new external id, so the filing
            // items below can be rewritten.
            Dictionary<string, string> externalByRemote = new(StringComparer.OrdinalIgnoreCase);
            // Only bindings that deliver a value become proposed fields; remote-only bindings are
            // left out of the request.
            foreach (DestinationFieldBinding fieldBinding in typeBinding.Fields.Where(value => value.DeliverValue))
            {
                ContentCentralFieldDefinition field = remoteType.Fields.Single(value =>
                    value.Id.Equals(fieldBinding.RemoteFieldId, StringComparison.OrdinalIgnoreCase));
                // Each external id comes from StableGuid over a string joining the job id, the
                // local type id and the local field id.
                string externalFieldId = StableGuid($"{job.Id}:field:{localType.Id}:{fieldBinding.LocalFieldId}");
                externalByRemote[field.Id] = externalFieldId;
                fields.Add(new IntegrationProposedField(
                    externalFieldId,
                    field.Id,
                    field.Name,
                    field.ValueType,
                    field.Required,
                    field.Multiple,
                    field.MaximumLength,
                    field.Choices,
                    field.LineItemGroupId is null
                        ? null
                        : StableGuid($"{job.Id}:line-group:{localType.Id}:{field.LineItemGroupId}"),
                    field.LineItemOrder,
                    field.Hidden));
            }

            // The with expression copies the filing definition. Items whose FieldId names a
            // proposed field get its external id; items with a null or unmatched FieldId are kept
            // unchanged.
            ContentCentralFilingDefinition filing = remoteType.Filing with
            {
                FolderItems = remoteType.Filing.FolderItems
                    .Select(value => value.FieldId is null ? value : value with { FieldId = externalByRemote.GetValueOrDefault(value.FieldId) ?? value.FieldId })
                    .ToList(),
                FileItems = remoteType.Filing.FileItems
                    .Select(value => value.FieldId is null ? value : value with { FieldId = externalByRemote.GetValueOrDefault(value.FieldId) ?? value.FieldId })
                    .ToList()
            };
            documentTypes.Add(new IntegrationProposedDocumentType(
                StableGuid(job.Id + ":type:" + localType.Id),
                remoteType.Id,
                localType.Name,
                fields,
                filing,
                SyntheticProvisioningExamples(fields)));
        }

        // The request carries the installation id, a job-derived GUID, the "bind-existing" mode,
        // the catalog id and its schema revision, with two arguments left null.
        return new IntegrationProvisioningRequest(
            _store.GetInstallationId(),
            StableGuid("job:" + job.Id),
            "bind-existing",
            catalog.Catalog.Id,
            null,
            null,
            catalog.Catalog.SchemaRevision,
            documentTypes);
    }
}
