/*
 * Turns a local job and its filing plan into a Content Central provisioning request, asks a
 * connected server to turn that request into a plan, checks the reply and stores it as a pending
 * proposal. CompileProvisioningRequest works offline and derives every remote identifier with
 * StableGuid, so the same job always yields the same IDs. ProvisioningSourceFingerprint hashes the
 * same inputs in a normalized shape and has to track the compile rules. The propose path records
 * an intent, compiles, calls the server under a deadline, validates and merges warnings, then
 * saves. ValidateProvisioningPlan and SafeProvisioningDetail bound everything the server returns
 * before it is kept.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.DocumentEngine;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    /// <summary>
    /// Compiles ZaldaRen's local, editable job model into the immutable
    /// provisioning contract that Content Central understands.  This is
    /// deliberately a pure translation: it never contacts a server or reads a
    /// credential, so the same input can be tested exhaustively and produces a
    /// byte-for-byte deterministic request when preparing a setup preview.
    /// </summary>
    private IntegrationProvisioningRequest CompileProvisioningRequest(
        JobDefinition job,
        FilingPlan filingPlan)
    {
        // The filing compatibility check runs before any length checks, so an incompatible plan is
        // rejected before the job's own fields are examined.
        ValidateContentCentralFilingCompatibility(filingPlan, job);
        // Limits count UTF-16 characters: a 50-character name passes and a 51-character name
        // throws.
        RequireMaximum(job.Name, 50, "The job name", "Rename the job before creating the Content Central catalog.");
        // An empty or whitespace description is not checked here, because the request later
        // replaces it with a generated sentence.
        if (!string.IsNullOrWhiteSpace(job.Description))
        {
            RequireMaximum(
                job.Description,
                128,
                "The job description",
                "Shorten the job description before creating the Content Central catalog.");
        }

        var documentTypes = new List<IntegrationProposedDocumentType>();
        // Archived types are left out of the request; the fingerprint filters on the same status
        // so both stay aligned.
        foreach (var type in job.DocumentTypes.Where(value => value.Status != "archived"))
        {
            RequireMaximum(
                type.Name,
                50,
                $"The document type name “{type.Name}”",
                "Rename it before creating the Content Central catalog.");
            // The type ID is hashed from the job and type IDs, so recompiling an unchanged job
            // gives the same remote ID.
            var externalTypeId = StableGuid($"{job.Id}:type:{type.Id}");
            var fields = new List<IntegrationProposedField>();
            // Maps local field IDs to remote IDs so filing expressions can point at fields; it
            // includes the synthetic line-item columns added below.
            var externalFieldIds = new Dictionary<string, string>(StringComparer.Ordinal);

            // Document-type fields have no value of their own, and line-items fields are expanded
            // separately below, so neither becomes a plain field.
            foreach (var field in type.Fields.Where(value =>
                value.Kind != "document-type" &&
                value.Kind != "line-items"))
            {
                RequireMaximum(
                    field.Name,
                    50,
                    $"The field name “{field.Name}”",
                    "Rename it before creating the Content Central catalog.");
                // Multi-valued fields stop compilation with a message naming the type and field
                // instead of being dropped silently.
                if (field.Multiple)
                {
                    throw new InvalidDataException(
                        $"{type.Name} · {field.Name} accepts multiple values, which this ZaldaRen release cannot safely send to Content Central. Turn off multiple values before preparing the catalog.");
                }

                var remoteFieldId = StableGuid($"{job.Id}:field:{type.Id}:{field.Id}");
                externalFieldIds[field.Id] = remoteFieldId;
                // Text and identifier fields get a maximum length from the shared constant; other
                // kinds pass null, meaning no length limit is sent.
                fields.Add(new IntegrationProposedField(
                    remoteFieldId,
                    null,
                    field.Name,
                    RemoteValueType(field.Kind),
                    field.Required,
                    false,
                    field.Kind is "text" or "identifier" ? MaximumSupportedCatalogImportDocumentTypes : null,
                    Array.Empty<string>(), null, null, false));
            }

            // SingleOrDefault throws if a type has more than one line-items field, so at most one
            // line group is emitted per type.
            var lineItems = type.Fields.SingleOrDefault(value => value.Kind == "line-items");
            if (lineItems is not null)
            {
                // All four columns share this group ID and are numbered 0 to 3 in declaration
                // order through the position counter.
                var groupRemoteId = StableGuid($"{job.Id}:line-group:{type.Id}:{lineItems.Id}");
                var position = 0;
                foreach (var spec in new (string LocalId, string Name, string Type)[]
                {
                    ("description", "Description", "text"),
                    ("quantity", "Quantity", "decimal"),
                    ("unitprice", "Unit Price", "decimal"),
                    ("amount", "Amount", "decimal")
                })
                {
                    // Column local IDs combine the line-items field ID with a fixed suffix, e.g.
                    // "li1:quantity", so filing parts can refer to them.
                    var localFieldId = $"{lineItems.Id}:{spec.LocalId}";
                    var remoteFieldId = StableGuid($"{job.Id}:field:{type.Id}:{localFieldId}");
                    externalFieldIds[localFieldId] = remoteFieldId;
                    fields.Add(new IntegrationProposedField(
                        remoteFieldId,
                        null,
                        spec.Name,
                        spec.Type,
                        false,
                        false,
                        spec.Type == "text" ? MaximumSupportedCatalogImportDocumentTypes : null,
                        Array.Empty<string>(),
                        groupRemoteId,
                        position++, false));
                }
            }

            // Each remaining type needs exactly one filing rule; none raises the message below,
            // and more than one makes SingleOrDefault throw.
            var rule = filingPlan.Rules.SingleOrDefault(value => value.DocumentTypeId == type.Id)
                ?? throw new InvalidDataException($"{type.Name} does not have a filing proposal.");
            var folderSegments = new List<ContentCentralFilingItem>();
            foreach (var segment in rule.FolderSegments)
            {
                // A "new-folder" item is placed between segments, not before the first: segments A
                // and B compile to A's items, new-folder, B's items.
                if (folderSegments.Count > 0)
                {
                    folderSegments.Add(new ContentCentralFilingItem("new-folder"));
                }
                folderSegments.AddRange(CompileFilingExpression(segment, externalFieldIds));
            }
            var baseName = CompileFilingExpression(rule.PreferredBaseName, externalFieldIds);
            // Folder filing and base-name filing are each turned on only when their item lists are
            // non-empty; the two fixed strings are passed unchanged for every type.
            documentTypes.Add(new IntegrationProposedDocumentType(
                externalTypeId,
                null,
                type.Name,
                fields,
                new ContentCentralFilingDefinition(
                    folderSegments.Count > 0,
                    baseName.Count > 0,
                    "(empty)",
                    "_",
                    folderSegments,
                    baseName),
                SyntheticProvisioningExamples(fields)));
        }

        // The fallback description must match the text used in ProvisioningSourceFingerprint, or
        // identical jobs would fingerprint differently from what is sent.
        return new IntegrationProvisioningRequest(
            _store.GetInstallationId(),
            StableGuid($"job:{job.Id}"),
            "create-new",
            null,
            job.Name,
            string.IsNullOrWhiteSpace(job.Description)
                ? $"Created from {job.Name} in ZaldaRen."
                : job.Description,
            null,
            documentTypes);
    }

    /// <summary>
    /// Builds the item list for one expression, putting the separator between consecutive parts
    /// only when it is non-empty.
    /// </summary>
    private static List<ContentCentralFilingItem> CompileFilingExpression(
        FilingExpression expression,
        IReadOnlyDictionary<string, string> externalByLocal)
    {
        var items = new List<ContentCentralFilingItem>();
        for (var index = 0; index < expression.Parts.Count; index++)
        {
            if (index > 0 && !string.IsNullOrEmpty(expression.Separator))
            {
                items.Add(new ContentCentralFilingItem(
                    "literal",
                    null,
                    expression.Separator));
            }
            var part = expression.Parts[index];
            switch (part.Kind)
            {
                case "document-type":
                    items.Add(new ContentCentralFilingItem("document-type"));
                    break;
                case "literal":
                    items.Add(new ContentCentralFilingItem(
                        "literal",
                        null,
                        part.Literal ?? ""));
                    break;
                // A field part only matches when its ID is in the map; an unknown or null field ID
                // falls to the default case and throws.
                case "field" when part.FieldId is not null && externalByLocal.TryGetValue(part.FieldId, out var externalFieldId):
                    // Every field reference goes through the date compiler; a non-date field
                    // normally has no format and becomes a single item with part "none".
                    items.AddRange(CompileDateField(externalFieldId, part.Format));
                    break;
                default:
                    throw new InvalidDataException("A filing proposal contains an unsupported part.");
            }
        }
        return items;
    }

    /// <summary>
    /// Expands a field reference by format: "yyyy-MM-dd" gives year, dash, month, dash, day (five
    /// items), "yyyy-MM" gives three, and any other format gives one item.
    /// </summary>
    private static IReadOnlyList<ContentCentralFilingItem> CompileDateField(
        string externalFieldId,
        string format)
    {
        ContentCentralFilingItem FilingField(string part) => new(
            "field",
            externalFieldId,
            null,
            part);

        ContentCentralFilingItem Dash() => new(
            "literal",
            null,
            "-");

        return format switch
        {
            "yyyy-MM" => new[]
            {
                FilingField("year"), Dash(), FilingField("month")
            },
            "yyyy-MM-dd" => new[]
            {
                FilingField("year"), Dash(), FilingField("month"), Dash(), FilingField("day")
            },
            _ => new[] { FilingField(DatePart(format)) }
        };
    }

    /// <summary>
    /// Case-insensitive, so "YYYY" and "Year" both give "year"; null or an unrecognized format
    /// gives "none".
    /// </summary>
    private static string DatePart(string? format) => format?.ToLowerInvariant() switch
    {
        "yyyy" or "year" => "year",
        "mm" or "month" => "month",
        "dd" or "day" => "day",
        _ => "none"
    };

    /// <summary>
    /// Kinds not listed, such as "text" or "identifier", map to "text"; matching ignores case.
    /// </summary>
    private static string RemoteValueType(string kind) => kind.ToLowerInvariant() switch
    {
        "date" => "date",
        "decimal" or "currency" or "number" => "decimal",
        "integer" => "integer",
        _ => "text"
    };

    /// <summary>
    /// Builds one example value per field, keyed by remote ID with case-insensitive keys; a
    /// repeated ID would make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SyntheticProvisioningExamples(
        IReadOnlyList<IntegrationProposedField> fields) => fields.ToDictionary(
            field => field.ExternalId,
            field => field.ValueType switch
            {
                "date" => "2026-01-15",
                "decimal" => "1250.00",
                "integer" => "1001",
                _ => SyntheticText(field.Name, field.MaximumLength, field.Choices)
            },
            StringComparer.OrdinalIgnoreCase);

    private static string SyntheticText(
        string fieldName,
        int? maximumLength,
        IReadOnlyList<string> choices)
    {
        // A non-blank choice wins over a generated example, but it is rejected rather than cut if
        // it exceeds the field's length.
        var choice = choices.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (choice is not null)
        {
            if (maximumLength is { } maximumChoiceLength && choice.Length > maximumChoiceLength)
            {
                throw new InvalidDataException(
                    "A Content Central field choice is longer than that field allows.");
            }
            return choice;
        }
        // Non-alphanumeric characters become spaces and runs collapse: "Invoice #No." becomes
        // "Invoice No", giving "Example Invoice No".
        var words = string.Join(' ', new string(fieldName
            .Select(value => char.IsLetterOrDigit(value) ? value : ' ')
            .ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var example = string.IsNullOrWhiteSpace(words) ? "Example" : "Example " + words;
        // The generated text is cut to the maximum length; with a limit of 7, "Example Invoice No"
        // becomes "Example".
        return maximumLength is { } maximum && example.Length > maximum
            ? example[..maximum]
            : example;
    }

    /// <summary>
    /// Derives a deterministic GUID string from a SHA-256 hash of the UTF-8 key, so the same key
    /// always maps to the same ID across runs and machines.
    /// </summary>
    private static string StableGuid(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // Keeps the low nibble of byte 6 and sets its high nibble to 5, and keeps the low six bits
        // of byte 8 while setting the top two to binary 10.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        // Only the first 16 hash bytes are used; "D" gives the lowercase hyphenated form.
        return new Guid(bytes[0..16]).ToString("D");
    }

    /// <summary>
    /// A stable digest of every field of ZaldaRen's job definition that
    /// compiles into the catalog, together with how it compiles.  Two jobs that
    /// prepare byte-identical catalogs produce the same digest, and any change
    /// that could change the compiled request changes the digest.
    /// </summary>
    internal static string ProvisioningSourceFingerprint(
        JobDefinition job,
        string mode = "create-new",
        FilingPlan? sourceFilingPlan = null)
    {
        // Only the two named modes are accepted; any other string throws before hashing.
        if (mode is not ("create-new" or "bind-existing"))
        {
            throw new InvalidDataException("The Content Central proposal mode is invalid.");
        }
        // Collects field IDs used by any folder segment or base name, but only when creating with
        // a plan; otherwise the set is empty.
        var filingFieldIds = mode == "create-new" && sourceFilingPlan is not null
            ? sourceFilingPlan.Rules
                .SelectMany(rule => rule.FolderSegments.Append(rule.PreferredBaseName))
                .SelectMany(expression => expression.Parts)
                .Where(token => token.Kind == "field" && token.FieldId is not null)
                .Select(token => token.FieldId!)
                .ToHashSet(StringComparer.Ordinal)
            : [];
        // Serialization order follows this anonymous type's member order, so reordering or
        // renaming members changes every fingerprint.
        var normalized = new
        {
            job.Id,
            Name = mode == "create-new" ? job.Name : "",
            Description = mode == "create-new"
                ? string.IsNullOrWhiteSpace(job.Description) ? $"Created from {job.Name} in ZaldaRen." : job.Description
                : "",
            DocumentTypes = job.DocumentTypes
                .Where(type => type.Status != "archived")
                .Select(type => new
                {
                    type.Id,
                    type.Name,
                    Fields = type.Fields
                        .Where(field => field.Kind != "document-type")
                        .Select(field => new
                        {
                            field.Id,
                            Name = field.Kind == "line-items" && mode == "create-new" ? "" : field.Name,
                            field.Kind,
                            Required = (field.Kind != "line-items" || mode != "create-new") && field.Required,
                            Multiple = field.Kind != "line-items" && field.Multiple,
                            VisibleNameSafety = mode == "create-new" && filingFieldIds.Contains(field.Id)
                                ? FilingPlanEvaluator.IsVisibleNameSafe(field) : (bool?)null
                        })
                        .ToList()
                })
                .ToList()
        };
        // Web defaults give camelCase property names; the hash is returned as 64 lowercase hex
        // characters.
        var bytes = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            normalized,
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static void RequireMaximum(
        string value,
        int maximum,
        string subject,
        string remedy)
    {
        // Used for every job-level name limit; the error names the limit and appends the remedy
        // text passed by the caller.
        if (value.Length > maximum)
        {
            throw new InvalidDataException(
                $"{subject} is longer than Content Central allows ({maximum} characters). {remedy}");
        }
    }

    /// <summary>
    /// Asks a pinned, authenticated Content Central service to inspect a
    /// provisioning request.  The result is only a proposal.
    /// </summary>
    public Task<ContentCentralProvisioningPlan> CreatePlanAsync(
        string connectionId,
        IntegrationProvisioningRequest request,
        CancellationToken cancellationToken) =>
        RunWithinDeadlineAsync(_proposalDeadline, cancellationToken,
            "Content Central did not finish preparing the setup proposal in time. Nothing was applied; try again.",
            token => CreatePlanCoreAsync(connectionId, request, token),
            true);

    /// <summary>
    /// Validates the request before resolving the connection or reading the credential, so a bad
    /// request never causes a credential read.
    /// </summary>
    private async Task<ContentCentralProvisioningPlan> CreatePlanCoreAsync(
        string connectionId,
        IntegrationProvisioningRequest request,
        CancellationToken cancellationToken)
    {
        ValidateStoredProvisioningRequest(request);
        var connection = RequireConnection(connectionId);
        var apiKey = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        try
        {
            // The client gets its own 90-second timeout, separate from the deadline applied by the
            // public wrapper.
            using var client = _clientFactory(connection.BaseUrl, apiKey, TimeSpan.FromSeconds(90));
            // The server identity is checked before the request is sent.
            await RequirePinnedServerAsync(connection, client, cancellationToken);
            var result = await client.CreatePlanAsync(request, cancellationToken);
            // The reply must match this request before it is returned to any caller.
            ValidateProvisioningPlanForRequest(result, request);
            return result;
        }
        finally { apiKey = string.Empty; }
    }

    /// <summary>
    /// Prepares the complete, inert Content Central proposal for a ZaldaRen
    /// job.  Compiling the job, contacting the pinned server, and persisting the
    /// exact proposal/request are all part of the same handler.
    /// </summary>
    public Task<ContentCentralProvisioningPlan> ProposeCatalogForJobAsync(
        string jobId,
        string connectionId,
        FilingPlan filingPlan,
        CancellationToken cancellationToken) =>
        ProposeCatalogForJobAsync(
            jobId,
            connectionId,
            filingPlan,
            Guid.NewGuid().ToString("D"),
            cancellationToken);

    /// <summary>
    /// The intent is recorded synchronously, before the deadline-bound work starts; the host name
    /// for failure messages is looked up only when needed.
    /// </summary>
    public Task<ContentCentralProvisioningPlan> ProposeCatalogForJobAsync(
        string jobId,
        string connectionId,
        FilingPlan filingPlan,
        string proposalIntentId,
        CancellationToken cancellationToken)
    {
        _store.BeginContentCentralProposalIntent(jobId, connectionId, proposalIntentId);
        return WithOperatorFailureAsync(
            RunWithinDeadlineAsync(_proposalDeadline, cancellationToken,
                "Content Central did not finish preparing the setup proposal in time. Nothing was applied; try again.",
                token =>
                    ProposeCatalogForJobCoreAsync(
                        jobId,
                        connectionId,
                        filingPlan,
                        proposalIntentId,
                        token),
                false),
            () => HostOfConnection(connectionId),
            cancellationToken);
    }

    private async Task<ContentCentralProvisioningPlan> ProposeCatalogForJobCoreAsync(
        string jobId,
        string connectionId,
        FilingPlan filingPlan,
        string proposalIntentId,
        CancellationToken cancellationToken)
    {
        // The job is read fresh from the store and passed through the Content Central view; a
        // missing job becomes null and throws, and duplicate IDs make SingleOrDefault throw.
        var job = _store.ContentCentralView(_store.ListJobs()
            .SingleOrDefault(value => value.Id == jobId))
            ?? throw new InvalidDataException("That job no longer exists.");
        // A filing proposal can contain choices the installed Content Central
        // service cannot safely preview.  Compile an equivalent, supported plan
        // for the send request.
        var compatibleFilingPlan = PrepareContentCentralFilingCandidate(job, filingPlan);
        // The compatible plan, not the caller's plan, is compiled, sent, fingerprinted and saved,
        // so all four agree.
        var request = CompileProvisioningRequest(job, compatibleFilingPlan.Plan);
        var result = await CreatePlanAsync(connectionId, request, cancellationToken);
        // Checks the plan's own shape and limits here; matching against the request has already
        // happened in CreatePlanCoreAsync and is repeated alongside it.
        ValidateProvisioningPlan(result);
        ValidateProvisioningPlanForRequest(result, request);
        if (compatibleFilingPlan.Warnings.Count > 0)
        {
            // Server and local warnings are merged and exact duplicates removed, so a warning
            // produced by both sides appears once.
            var warnings = result.Warnings
                .Concat(compatibleFilingPlan.Warnings)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (warnings.Count > 1000)
            {
                throw new InvalidDataException(
                    "The Content Central setup has too many warnings to review safely.");
            }
            result = result with { Warnings = warnings };
            // Validation runs again because the merged list can exceed the per-plan warning limit
            // that the server's reply alone passed.
            ValidateProvisioningPlan(result);
        }
        // A cancellation that arrives after the server replies stops the proposal before anything
        // is saved.
        cancellationToken.ThrowIfCancellationRequested();
        // The connection is read again so the binding snapshot reflects its current stored state,
        // not the one used before the network call.
        var refreshedConnection = RequireConnection(connectionId);
        var bindingSnapshot = BuildCreateCatalogBindingSnapshot(
            job,
            refreshedConnection,
            request,
            _store.GetJobDestinationBinding(job.Id));
        _store.SavePendingContentCentralProposal(
            jobId,
            connectionId,
            result,
            compatibleFilingPlan.Plan,
            ProvisioningSourceFingerprint(job, "create-new", compatibleFilingPlan.Plan),
            request,
            bindingSnapshot,
            proposalIntentId);
        return result;
    }

    /// <summary>
    /// Rejects the whole plan on the first bad value; allowExpired skips only the lower expiry
    /// bound, while the 30-day upper bound always applies.
    /// </summary>
    internal static void ValidateProvisioningPlan(
        ContentCentralProvisioningPlan plan,
        bool allowExpired = false)
    {
        // The expiry check allows up to five minutes in the past unless allowExpired is set; both
        // fingerprints must pass IsSha256 and the plan ID must be a non-empty GUID.
        if (plan is null ||
            !Guid.TryParse(plan.PlanId, out var planId) ||
            planId == Guid.Empty ||
            !IsSha256(plan.ProposalFingerprint) ||
            !IsSha256(plan.PlanFingerprint) ||
            (!allowExpired && plan.ExpiresAtUtc < DateTimeOffset.UtcNow.AddMinutes(-5)) ||
            plan.ExpiresAtUtc > DateTimeOffset.UtcNow.AddDays(30) ||
            !ContentCentralRemoteText.IsOptional(plan.TargetSchemaRevision, 256) ||
            plan.Changes is null ||
            plan.Changes.Count > MaximumSupportedCatalogImportFields ||
            plan.Blockers is null ||
            plan.Blockers.Count > MaximumSupportedCatalogImportDocumentTypes*2 ||
            plan.Warnings is null ||
            plan.Warnings.Count > MaximumSupportedCatalogImportDocumentTypes*2 ||
            plan.Previews is null ||
            plan.Previews.Count > MaximumSupportedCatalogImportDocumentTypes*2)
        {
            throw new InvalidDataException(
                "Content Central returned an invalid setup proposal.");
        }
        // Adds up the string lengths in characters of all kept text so the combined size can be
        // capped after every section is checked.
        long totalBytes = 0;
        foreach (var message in plan.Blockers.Concat(plan.Warnings))
        {
            if (!ContentCentralRemoteText.IsRequired(message, 2000))
            {
                throw new InvalidDataException(
                    "Content Central returned an invalid setup message.");
            }
            totalBytes += message.Length;
        }
        // Changes are unique by kind plus external ID, compared case-insensitively, so "field:ABC"
        // and "field:abc" count as duplicates.
        var seenChanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in plan.Changes)
        {
            if (change is null ||
                change.ObjectKind is not ("catalog" or "permission" or "document-type" or "field" or "filing-rule") ||
                change.Action is not ("create" or "reuse" or "conflict" or "unchanged") ||
                !Guid.TryParse(change.ExternalId, out _) ||
                !seenChanges.Add(change.ObjectKind + ":" + change.ExternalId) ||
                (change.RemoteId is not null && !Guid.TryParse(change.RemoteId, out _)) ||
                !ContentCentralRemoteText.IsRequired(change.DisplayName, MaximumSupportedCatalogImportDocumentTypes))
            {
                throw new InvalidDataException(
                    "Content Central returned an invalid setup change.");
            }
            totalBytes += change.ObjectKind.Length + change.Action.Length +
                change.ExternalId.Length + (change.RemoteId?.Length ?? 0) +
                change.DisplayName.Length;
            if (change.Details is not null)
            {
                // The size check uses the length of the serialized JSON text, before parsing.
                var detailsUtf8Length = JsonSerializer.Serialize(change.Details).Length;
                if (detailsUtf8Length > MaximumSupportedCatalogImportChoices)
                {
                    throw new InvalidDataException(
                        "Content Central returned setup details that are too large.");
                }
                // The details are serialized again and parsed so their structure can be walked as
                // JSON elements by SafeProvisioningDetail.
                using var details = JsonDocument.Parse(JsonSerializer.Serialize(change.Details));
                if (!SafeProvisioningDetail(details.RootElement)) {
                    throw new InvalidDataException("Content Central returned unsafe setup details.");
                }
                totalBytes += detailsUtf8Length;
            }
        }
        // At most one preview per document type, compared case-insensitively; each preview may
        // have up to 32 folders and 100 diagnostics.
        var seenPreviewTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preview in plan.Previews)
        {
            if (preview is null ||
                !Guid.TryParse(preview.ExternalDocumentTypeId, out _) ||
                !seenPreviewTypes.Add(preview.ExternalDocumentTypeId) ||
                preview.LogicalFolders is null ||
                preview.LogicalFolders.Count > 32 ||
                preview.Diagnostics is null ||
                preview.Diagnostics.Count > 100 ||
                !ContentCentralRemoteText.IsRequired(
                    preview.Filename,
                    1024) ||
                preview.LogicalFolders.Any(value =>
                    !ContentCentralRemoteText.IsOptional(
                        value,
                        MaximumSupportedCatalogImportDocumentTypes*2)) ||
                preview.Diagnostics.Any(value =>
                    !ContentCentralRemoteText.IsOptional(
                        value,
                        MaximumSupportedCatalogImportChoices)))
            {
                throw new InvalidDataException(
                    "Content Central returned an invalid filing preview.");
            }
            totalBytes += preview.ExternalDocumentTypeId.Length + preview.Filename.Length +
                preview.LogicalFolders.Sum(value => (long)value.Length) +
                preview.Diagnostics.Sum(value => (long)value.Length);
        }
        // The total cap applies across blockers, warnings, changes and previews together, even
        // when each part is within its own limit.
        if (totalBytes > MaximumBoundPreviewCharacters)
        {
            throw new InvalidDataException(
                "Content Central returned a setup proposal that is too large.");
        }
    }

    /// <summary>
    /// Checks values recursively: property names must be present and at most 200 characters, arrays
    /// at most 1000 items, strings at most 2000, and numbers must fit a decimal; any other kind
    /// fails.
    /// </summary>
    private static bool SafeProvisioningDetail(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.EnumerateObject().All(property =>
            ContentCentralRemoteText.IsRequired(
                property.Name,
                200) &&
            SafeProvisioningDetail(property.Value)),
        JsonValueKind.Array => value.GetArrayLength() <= 1000 &&
            value.EnumerateArray().All(SafeProvisioningDetail),
        JsonValueKind.String => ContentCentralRemoteText.IsOptional(
            value.GetString(),
            2000),
        JsonValueKind.Number => value.TryGetDecimal(out _),
        JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null => true,
        _ => false
    };
}
