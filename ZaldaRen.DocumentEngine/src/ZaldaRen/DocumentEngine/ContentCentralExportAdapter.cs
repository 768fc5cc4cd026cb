/*
 * Drives one export to a Content Central server and proves its outcome from the store's record.
 * Preflight checks a job's binding, the server's capabilities and the catalog's drift before
 * anything is frozen. DeliverOrResume then moves a frozen export through reserve, upload and
 * commit, authorizing each remote step in the store first and recording the operation id right
 * after reserving, so a restart follows that operation instead of reserving again. Every finish
 * path, recovery, refresh and sealing rests on ValidateVerifiedReceiptForCompletion agreeing with
 * the stored "verified" effect. CancelExact, RefreshVerifiedReceipt and
 * SealFinalizedContentCentralMetadata act only on the operation already recorded there.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Content Central as an export destination: how the engine's values become the server's typed
/// values, which bound document types a changed catalog would deliver wrongly, and when a stored
/// receipt proves a delivery committed.
/// </summary>
internal sealed partial class ContentCentralExportAdapter
{
    /// <summary>
    /// One options instance serializes receipts for the store, the request fingerprint and
    /// refreshed receipts. The string comparison in RefreshVerifiedReceipt depends on both sides
    /// being written alike.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJson = new(JsonSerializerDefaults.Web);
    private readonly DocumentStore _store;
    private readonly IContentCentralCredentialStore _credentials;

    public ContentCentralExportAdapter(DocumentStore store, IContentCentralCredentialStore credentials)
        => (_store, _credentials) = (store, credentials);

    /// <summary>The stored delivery's verified receipt for these sealed artifacts, or null.</summary>
    internal VerifiedContentCentralReceipt? GetVerifiedReceiptForMetadataRecovery(ExportSnapshot snapshot,
        IReadOnlyList<ExportArtifact> artifacts)
        => ValidateVerifiedReceiptForCompletion(snapshot, artifacts,
            _store.GetExportEffect(snapshot.ExportId, "contentCentralDelivery"), _store.GetInstallationId(), ReceiptJson);

    /// <summary>
    /// Seals the metadata rewritten with a receipt, only while the store still holds that exact
    /// verified receipt for the identities sealed before.
    /// </summary>
    internal void SealFinalizedContentCentralMetadata(ExportSnapshot snapshot, IReadOnlyList<ExportArtifact> before,
        IReadOnlyList<ExportArtifact> finalized, ContentCentralDocumentReceipt receipt)
    {
        // The check runs against the artifacts sealed before rewriting, because the receipt names
        // that PDF's size and hash.
        var verified = GetVerifiedReceiptForMetadataRecovery(snapshot, before);
        // The document id must match exactly, while the operation id is compared
        // case-insensitively, as in the receipt validation.
        if (verified is null || verified.Receipt.DocumentId != receipt.DocumentId
            || !verified.Receipt.OperationId.Equals(receipt.OperationId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The Content Central metadata can only be sealed against its verified receipt.");
        _store.ReplaceSealedContentCentralMetadataAfterVerifiedReceipt(snapshot.ExportId, before, finalized,
            verified.ReceiptJson);
    }

    /// <summary>
    /// Must equal the effect kind literal that ValidateVerifiedReceiptForCompletion accepts, or no
    /// delivery would ever validate.
    /// </summary>
    private const string DeliveryEffect = "contentCentralDelivery";
    /// <summary>
    /// 90 polls two seconds apart wait roughly three minutes, plus call time, before
    /// DeliverOrResume reports the export as pending.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private const int MaximumPolls = 90;

    /// <summary>
    /// Proves the job's Content Central destination before a pass freezes anything: the pinned
    /// server answers, the bound catalog still reads, and the types it would now deliver wrongly
    /// are named. PDF/A-2u is only sent to a server that says it takes it.
    /// </summary>
    internal ContentCentralPreflightProof Preflight(string jobId, string pdfProfile, CancellationToken cancellationToken)
    {
        // Only a binding whose kind is "content-central" passes. A job with no binding or another
        // kind is refused.
        var binding = _store.GetJobDestinationBinding(jobId) is { DestinationKind: "content-central" } bound
            ? bound
            : throw new InvalidDataException("This job is not set up to send to Content Central.");
        // With no frozen id, Open pins the capabilities to the server instance stored on the
        // connection.
        var (client, capabilities, connection) = Open(binding.ConnectionId, null, cancellationToken);
        using (client)
        {
            // The profile check uses the server's advertised capabilities, compared ordinally.
            if (pdfProfile == "pdfa-2u" && !capabilities.Capabilities.Contains("pdfa-2u", StringComparer.Ordinal))
                throw new InvalidDataException("This Content Central server does not take PDF/A-2u documents. Choose another PDF profile.");
            var catalog = client.GetCatalogAsync(binding.RemoteCatalogId, cancellationToken).GetAwaiter().GetResult();
            // The catalog is validated against the server's limits before drift is classified, so
            // a malformed definition throws rather than reporting drift.
            ContentCentralIntegrationManager.ValidateCatalogDefinition(catalog, capabilities.Limits);
            // The proof carries the revisions, server instance, upload limit and the held types,
            // so a later pass can tell whether anything changed since.
            return new ContentCentralPreflightProof(binding.BindingId, binding.BindingRevision, binding.ConnectionId,
                connection.ServerInstanceId, catalog.Catalog.SchemaRevision, capabilities.Limits.MaximumUploadBytes,
                ClassifyDeliveryDrift(binding, catalog));
        }
    }

    /// <summary>A client of the connection's pinned server, with what the server says of itself.</summary>
    private (ContentCentralClient Client, ContentCentralCapabilities Capabilities, DestinationConnection Connection) Open(
        string connectionId, string? frozenServerInstanceId, CancellationToken cancellationToken)
    {
        // A missing connection is reported before any key is read.
        var connection = _store.GetDestinationConnection(connectionId)
            ?? throw new InvalidDataException("This job's Content Central connection is gone. Connect it again in Export.");
        // Read refuses a key stored for another server origin, so a changed base URL fails here.
        var key = _credentials.Read(connection.CredentialReference, connection.BaseUrl);
        // The 90-second timeout applies to each request on this client, not to the whole delivery.
        var client = new ContentCentralClient(connection.BaseUrl, key, TimeSpan.FromSeconds(90));
        try
        {
            var capabilities = client.GetCapabilitiesAsync(cancellationToken).GetAwaiter().GetResult();
            // A frozen export's server instance wins over the connection's current one, so a
            // connection repointed at another server is refused.
            ContentCentralIntegrationManager.ValidatePinnedCapabilities(capabilities,
                frozenServerInstanceId ?? connection.ServerInstanceId, connection.RemoteConnectionId);
            return (client, capabilities, connection);
        }
        catch
        {
            // On failure the caller never receives the client, so it is disposed here before
            // rethrowing.
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Delivers the sealed package to the frozen catalog and type, or resumes the delivery already
    /// begun: the exact request is pinned and authorized in the store before each remote effect
    /// (reserve, upload, commit), the same operation is followed after a restart, and a committed
    /// receipt is recorded as the verified outcome.
    /// </summary>
    internal ContentCentralDocumentReceipt DeliverOrResume(ExportSnapshot snapshot, BuiltExportPackage package,
        long? maximumUploadBytes, CancellationToken cancellationToken)
    {
        var destination = snapshot.Destination is { Kind: "content-central" } frozen
            ? frozen
            : throw new InvalidDataException("This export was not frozen for Content Central.");
        // Single throws unless exactly one artifact is the primary document.
        var pdf = package.Artifacts.Single(value => value.Role == ExportArtifactBuilder.PrimaryDocument);
        var installationId = _store.GetInstallationId();
        var effect = _store.GetExportEffect(snapshot.ExportId, DeliveryEffect);
        // An already verified delivery returns its receipt without contacting the server, so a
        // rerun after success has no remote effect.
        if (ValidateVerifiedReceiptForCompletion(snapshot, package.Artifacts, effect, installationId, ReceiptJson) is { } done)
            return done.Receipt;
        // The size limit is enforced before any remote call. A null limit means none, and a
        // refusal here is final and known.
        if (maximumUploadBytes is long most && pdf.Bytes > most)
            throw new ContentCentralDeliveryException("content-central-upload-too-large",
                $"This document's PDF is {pdf.Bytes} bytes; Content Central takes at most {most}.",
                retryable: false, outcomeKnown: true);
        // The fingerprint is the lowercase hex SHA-256 of the request's JSON. The same frozen
        // export always yields the same fingerprint, which also serves as the reserve idempotency
        // key.
        var request = ExportWireRequest.From(Request(snapshot, destination, pdf, installationId));
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, ReceiptJson)))
            .ToLowerInvariant();
        var (client, _, _) = Open(destination.ConnectionId, destination.ServerInstanceId, cancellationToken);
        using (client)
        {
            ContentCentralDocumentExportOperation operation;
            // With no recorded operation, this is a first attempt, or a retry after a crash before
            // the operation id was stored.
            if (effect.OperationId is null)
            {
                // A failed pin with a different stored fingerprint means the request changed, so
                // it is refused. A failed pin with the same or no fingerprint still goes on to
                // authorization.
                if (!_store.TryPinContentCentralExportReserve(snapshot.ExportId, fingerprint)
                    && effect.RequestFingerprint is not null && effect.RequestFingerprint != fingerprint)
                    throw new ContentCentralDeliveryException("content-central-request-identity-changed",
                        "This document's Content Central request changed after it was first sent.",
                        retryable: false, outcomeKnown: true);
                // Authorization claims the reserve for this fingerprint, so two attempts cannot
                // both reserve.
                if (!_store.TryAuthorizeContentCentralReserveSideEffect(snapshot.ExportId, fingerprint))
                    throw new ContentCentralDeliveryException("content-central-export-not-authorized",
                        "Another attempt holds this document's Content Central delivery.", retryable: true, outcomeKnown: false);
                // If a crash happened after an earlier reserve, the same fingerprint as the key
                // should return that same operation.
                operation = client.ReserveDocumentExportAsync(request, fingerprint, cancellationToken).GetAwaiter().GetResult();
                // The operation id is stored at once as "running" with an unknown outcome, so a
                // restart takes the else branch and follows it.
                _store.UpdateExportEffect(snapshot.ExportId, DeliveryEffect, "running", operation.OperationId, fingerprint,
                    outcomeKnown: false);
            }
            else
            {
                // Resuming uses the pinned fingerprint rather than the one just computed, because
                // later authorizations are checked against what was pinned.
                fingerprint = effect.RequestFingerprint;
                operation = client.GetDocumentExportAsync(effect.OperationId, cancellationToken).GetAwaiter().GetResult();
            }
            // Uploads and commits use up polls too, so a run that reserves, uploads and commits
            // needs at least three iterations.
            for (var poll = 0; poll < MaximumPolls; poll++)
            {
                // Every answer must name this export. An answer for another export stops the
                // delivery.
                if (operation.ExportId != snapshot.ExportId)
                    throw new InvalidDataException("Content Central answered for another export.");
                switch (operation.State)
                {
                    // A "completed" state without a receipt is not matched and falls through to
                    // wait and re-read.
                    case "completed" when operation.Receipt is { } receipt:
                        // The receipt is stored as verified first, then re-read and checked from
                        // the store, so the receipt returned is one that later recovery would
                        // accept.
                        _store.UpdateExportEffect(snapshot.ExportId, DeliveryEffect, "verified", operation.OperationId,
                            fingerprint, outcomeKnown: true,
                            receiptJson: JsonSerializer.Serialize(receipt, ReceiptJson));
                        return ValidateVerifiedReceiptForCompletion(snapshot, package.Artifacts,
                                _store.GetExportEffect(snapshot.ExportId, DeliveryEffect), installationId, ReceiptJson)?.Receipt
                            ?? throw new ContentCentralDeliveryException("content-central-receipt-mismatch",
                                "Content Central's receipt does not match the document that was sent.",
                                retryable: false, outcomeKnown: true);
                    // Both states end with nothing committed. The store records that outcome
                    // before the final, known failure is thrown.
                    case "failed" or "canceled":
                        var code = ContentCentralClient.SafeCode(operation.ErrorCode ?? "content-central-export-failed");
                        var message = operation.ErrorMessage ?? "Content Central did not take this document.";
                        _store.CompleteContentCentralNoCommitOutcome(snapshot.ExportId, operation.State,
                            operation.OperationId, fingerprint, code, message);
                        throw new ContentCentralDeliveryException(code, message, retryable: false, outcomeKnown: true);
                    case "awaiting-upload":
                        // Authorization against the pinned fingerprint precedes each upload and
                        // commit, so a changed or taken-over delivery stops before its next remote
                        // effect.
                        Authorize(snapshot.ExportId, operation.OperationId, fingerprint);
                        // The file is opened bounded to the sealed PDF's byte count. The upload's
                        // answer becomes the next state without waiting.
                        using (var content = FileSystemExportAdapter.OpenBoundedPhysicalFileForRead(package.PdfPath, pdf.Bytes))
                            operation = client.UploadDocumentExportAsync(operation.OperationId, content, pdf.Sha256,
                                cancellationToken).GetAwaiter().GetResult();
                        continue;
                    case "uploaded":
                        Authorize(snapshot.ExportId, operation.OperationId, fingerprint);
                        // A commit repeated for one operation reuses its idempotency key, so it
                        // cannot file the document twice.
                        operation = client.CommitDocumentExportAsync(operation.OperationId, cancellationToken)
                            .GetAwaiter().GetResult();
                        continue;
                }
                // Any other state, such as reserved, committing or an unknown one, is waited on
                // and then re-read.
                Task.Delay(PollInterval, cancellationToken).GetAwaiter().GetResult();
                operation = client.GetDocumentExportAsync(operation.OperationId, cancellationToken).GetAwaiter().GetResult();
            }
            // Reaching here means the polls ran out with the outcome still open. The delivery is
            // retryable and will resume the stored operation.
            throw new ContentCentralDeliveryException("content-central-export-pending",
                "Content Central has not finished taking this document yet.", retryable: true, outcomeKnown: false);
        }
    }

    /// <summary>
    /// Shared by upload and commit. A refusal is retryable because nothing remote has been done for
    /// this step yet.
    /// </summary>
    private void Authorize(string exportId, string operationId, string fingerprint)
    {
        if (!_store.TryAuthorizeContentCentralDeliverySideEffect(exportId, operationId, fingerprint))
            throw new ContentCentralDeliveryException("content-central-export-not-authorized",
                "This document's Content Central delivery changed while it was being sent.",
                retryable: true, outcomeKnown: false);
    }

    /// <summary>The frozen document as Content Central's request: its typed values, line rows and PDF.</summary>
    private static ContentCentralDocumentExportRequest Request(ExportSnapshot snapshot,
        ExportDestinationSnapshot destination, ExportArtifact pdf, string installationId)
    {
        // A blank value is sent as an explicit null. A value that does not parse for its remote
        // type stops the whole request.
        static ContentCentralTypedValue Typed(string remoteFieldId, string valueType, string? raw)
            => string.IsNullOrWhiteSpace(raw)
                ? new ContentCentralTypedValue(remoteFieldId, valueType, null)
                : TryTypedValue(raw, valueType, out var typed)
                    ? new ContentCentralTypedValue(remoteFieldId, valueType, typed)
                    : throw new InvalidDataException($"A value for Content Central is not {ContentCentralValueForms.Describe(valueType)}.");
        // Header fields take the document's canonical value over its raw value. A bound field
        // absent from the document sends null, and a multi-valued field is joined first.
        var values = destination.Fields.Where(pair => !pair.Value.IsLineItem)
            .Select(pair =>
            {
                var field = snapshot.Document.Fields.FirstOrDefault(value => value.FieldId == pair.Key);
                var raw = field?.CanonicalValue ?? field?.Value;
                return Typed(pair.Value.RemoteFieldId, pair.Value.ValueType,
                    pair.Value.Multiple && raw is not null ? ContentCentralValueForms.JoinMultiple(raw) : raw);
            })
            .ToList();
        // Line-item columns without an order sort after all ordered ones.
        var columns = destination.Fields.Where(pair => pair.Value.IsLineItem)
            .OrderBy(pair => pair.Value.LineItemOrder ?? int.MaxValue).ToList();
        // The key's text after its last ':' picks the line property, so "lines:Unit-Price" reads
        // UnitPrice. An unknown suffix sends null, and with no bound columns no rows are sent even
        // if lines exist.
        var rows = columns.Count == 0 ? [] : snapshot.Document.LineItems
            .Select(line => new ContentCentralLineItemRow(columns.Select(pair => Typed(pair.Value.RemoteFieldId,
                pair.Value.ValueType, pair.Key[(pair.Key.LastIndexOf(':') + 1)..].ToLowerInvariant() switch
                {
                    "description" => line.Description,
                    "quantity" => line.Quantity?.ToString(CultureInfo.InvariantCulture),
                    "unitprice" or "unit-price" => line.UnitPrice?.ToString(CultureInfo.InvariantCulture),
                    "amount" => line.Amount?.ToString(CultureInfo.InvariantCulture),
                    _ => null,
                })).ToList()))
            .ToList();
        // The installation id, export id, frozen catalog, type and schema revision, plus the PDF's
        // name, size, page count and hash, all go into the fingerprinted request.
        return new ContentCentralDocumentExportRequest(installationId, snapshot.ExportId, destination.CatalogId,
            destination.DocumentTypeId, destination.DeliverySchemaRevision, values, rows, pdf.FileName,
            snapshot.PdfProfile, pdf.Bytes, snapshot.Document.Pages.Count, pdf.Sha256);
    }

    /// <summary>
    /// Reads a verified delivery's current indexing and workflow states from its exact operation and
    /// keeps the refreshed receipt; null when the stored receipt proves nothing to refresh.
    /// </summary>
    internal ContentCentralReceiptObservation? RefreshVerifiedReceipt(StoredExport stored, CancellationToken cancellationToken)
    {
        // Refresh only starts from a stored delivery that still validates as verified.
        var effect = _store.GetExportEffect(stored.Snapshot.ExportId, DeliveryEffect);
        var verified = ValidateVerifiedReceiptForCompletion(stored.Snapshot, stored.Artifacts, effect,
            _store.GetInstallationId(), ReceiptJson);
        if (verified is null || stored.Snapshot.Destination is not { } destination) return null;
        var (client, _, _) = Open(destination.ConnectionId, destination.ServerInstanceId, cancellationToken);
        using (client)
        {
            // The operation read is the verified one from the store, not any newer operation.
            var operation = client.GetDocumentExportAsync(verified.OperationId, cancellationToken).GetAwaiter().GetResult();
            // A missing receipt, a different document id or a state that
            // ContentCentralRemoteText.IsReceiptStatus rejects leaves the stored receipt
            // untouched.
            if (operation.Receipt is not { } receipt || receipt.DocumentId != verified.Receipt.DocumentId
                || !ContentCentralRemoteText.IsReceiptStatus(receipt.IndexingState)
                || !ContentCentralRemoteText.IsReceiptStatus(receipt.WorkflowState))
                return null;
            var refreshed = JsonSerializer.Serialize(receipt, ReceiptJson);
            // The store is written only when the serialized receipt changed. The stored JSON is
            // passed along with the new one.
            if (refreshed != verified.ReceiptJson)
                _store.TryRefreshVerifiedContentCentralReceipt(stored.Snapshot.ExportId, verified.OperationId,
                    verified.RequestFingerprint, verified.ReceiptJson, refreshed);
            return new ContentCentralReceiptObservation(receipt.IndexingState, receipt.WorkflowState);
        }
    }

    /// <summary>
    /// Cancels the exact operation the store marked for cancelling. An operation that committed
    /// first is reported as committed, for the caller to complete instead.
    /// </summary>
    internal ContentCentralCancelOutcome CancelExact(ExportSnapshot snapshot, BuiltExportPackage package)
    {
        var effect = _store.GetExportEffect(snapshot.ExportId, DeliveryEffect);
        if (effect.OperationId is null || snapshot.Destination is not { } destination)
            throw new InvalidDataException("This export has no Content Central operation to cancel.");
        // Cancellation and its store updates run with no cancellation token, so a cancel already
        // sent cannot be abandoned halfway.
        var (client, _, _) = Open(destination.ConnectionId, destination.ServerInstanceId, CancellationToken.None);
        using (client)
        {
            var operation = client.CancelDocumentExportAsync(effect.OperationId, CancellationToken.None).GetAwaiter().GetResult();
            switch (operation.State)
            {
                // A server-side failure during cancel is also recorded as a no-commit outcome,
                // with its own fallback code.
                case "canceled" or "failed":
                    _store.CompleteContentCentralNoCommitOutcome(snapshot.ExportId, operation.State, effect.OperationId,
                        effect.RequestFingerprint, ContentCentralClient.SafeCode(operation.ErrorCode
                            ?? (operation.State == "canceled" ? "content-central-export-canceled" : "content-central-export-failed")),
                        operation.ErrorMessage ?? "Content Central did not keep this document.");
                    return operation.State == "canceled" ? ContentCentralCancelOutcome.Canceled : ContentCentralCancelOutcome.Failed;
                // A committed operation is recorded as verified, then reported through the
                // "committed" error so the caller completes the export instead.
                case "completed" when operation.Receipt is { } receipt:
                    _store.UpdateExportEffect(snapshot.ExportId, DeliveryEffect, "verified", effect.OperationId,
                        effect.RequestFingerprint, outcomeKnown: true, receiptJson: JsonSerializer.Serialize(receipt, ReceiptJson));
                    throw new ContentCentralDeliveryException("content-central-export-committed",
                        "Content Central had already filed this document, so it was not canceled.",
                        retryable: false, outcomeKnown: true);
                // Any other state, including "completed" without a receipt, leaves the outcome
                // unknown and retryable.
                default:
                    throw new ContentCentralDeliveryException("content-central-cancel-pending",
                        "Content Central has not confirmed whether the exact operation was canceled.",
                        retryable: true, outcomeKnown: false);
            }
        }
    }

    /// <summary>
    /// The value as Content Central's type holds it: text as it is, a whole number, a decimal (the
    /// last of a point or comma taken as the decimal mark) or a date (year first, or day and month
    /// in the order their sizes allow, month first when either would do).
    /// </summary>
    internal static bool TryTypedValue(string value, string remoteValueType, out object? typed)
    {
        // Numbers and dates parse the trimmed text, but "text" keeps the value exactly as given.
        var text = value.Trim();
        typed = null;
        switch (remoteValueType)
        {
            case "text":
                typed = value;
                return true;
            case "integer":
                // Commas are dropped as group marks: "1,234" gives 1234, "-5" gives -5, and
                // "1.234" fails.
                if (long.TryParse(text.Replace(",", "", StringComparison.Ordinal), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out var whole))
                    typed = whole;
                return typed is not null;
            case "decimal":
                // The last '.' or ',' is the decimal mark unless the text has two or more marks
                // that are all the same character. "1.234,56" gives 1234.56, "1,234,567" gives
                // 1234567, and "12,5" gives 12.5.
                var mark = text.LastIndexOfAny(['.', ',']);
                var normal = mark < 0 || text.Count(c => c is '.' or ',') > 1 && text[mark] == text[text.IndexOfAny(['.', ','])]
                    ? text.Replace(",", "", StringComparison.Ordinal).Replace(".", "", StringComparison.Ordinal)
                    : text[..mark].Replace(",", "", StringComparison.Ordinal).Replace(".", "", StringComparison.Ordinal) + "." + text[(mark + 1)..];
                if (decimal.TryParse(normal, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var number))
                    typed = number;
                return typed is not null;
            case "date":
                // Strict ISO is tried first, so "2024-12-25" never reaches the day and month
                // guessing.
                if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
                {
                    typed = iso;
                    return true;
                }
                // The year must be the third part and four digits long, so "2024-13-01" fails
                // here.
                var parts = text.Split('/', '-', '.');
                if (parts.Length != 3 || !int.TryParse(parts[0], out var first) || !int.TryParse(parts[1], out var second)
                    || !int.TryParse(parts[2], out var year) || parts[2].Length != 4)
                    return false;
                // "25/12/2024" gives month 12 and day 25, since 25 cannot be a month. "03/04/2024"
                // gives month 3 and day 4.
                var (month, day) = first > 12 ? (second, first) : (first, second);
                // The day is checked against the real month length, so "02/30/2024" fails.
                if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                    return false;
                typed = new DateOnly(year, month, day);
                return true;
            // Any other remote value type is unsupported, which makes Typed in Request throw.
            default:
                return false;
        }
    }

    /// <summary>
    /// The bound document types a catalog's current definition would not take as bound, each with
    /// the reason it is held: a type gone or closed to new documents, a delivered field gone or
    /// taking another kind of value, or a required field this job does not send.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ClassifyDeliveryDrift(JobDestinationBinding binding,
        ContentCentralCatalogDefinition definition)
    {
        // Keyed by local document type id. A type with no problem is absent from the result.
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var type in binding.DocumentTypes)
        {
            // Remote types and fields are matched by id case-insensitively.
            var remote = definition.DocumentTypes.FirstOrDefault(value =>
                value.Id.Equals(type.RemoteDocumentTypeId, StringComparison.OrdinalIgnoreCase));
            string? reason = null;
            if (remote is null)
                reason = $"Content Central no longer has the document type {type.RemoteName}.";
            else if (!remote.CanAddDocuments)
                reason = $"Content Central's document type {remote.Name} no longer takes new documents.";
            else
            {
                // Only delivered fields are checked, and the first gone or retyped field is the
                // reason kept.
                foreach (var field in type.Fields.Where(value => value.DeliverValue))
                {
                    var remoteField = remote.Fields.FirstOrDefault(value =>
                        value.Id.Equals(field.RemoteFieldId, StringComparison.OrdinalIgnoreCase));
                    if (remoteField is null)
                        reason = $"Content Central's document type {remote.Name} no longer has a field this job sends.";
                    else if (remoteField.ValueType != field.RemoteValueType)
                        reason = $"Content Central's field {remoteField.Name} now takes another kind of value.";
                    if (reason is not null) break;
                }
                // Fields bound but not delivered do not count as sent toward the server's required
                // fields.
                var sent = type.Fields.Where(value => value.DeliverValue)
                    .Select(value => value.RemoteFieldId).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The required-field check runs only when no earlier reason was found, and it
                // names only the first missing field.
                reason ??= remote.Fields.FirstOrDefault(value => value.Required && !sent.Contains(value.Id)) is { } missing
                    ? $"Content Central now requires {missing.Name}, which this job does not send."
                    : null;
            }
            if (reason is not null)
                held[type.LocalDocumentTypeId] = reason;
        }
        return held;
    }

    /// <summary>
    /// The verified receipt a completed Content Central delivery rests on, or null when the stored
    /// effect does not prove it: the receipt must be this export's, from this installation's exact
    /// operation, for the frozen catalog and type, and name the sealed PDF's size and hash.
    /// </summary>
    internal static VerifiedContentCentralReceipt? ValidateVerifiedReceiptForCompletion(ExportSnapshot snapshot,
        IReadOnlyList<ExportArtifact> expectedArtifacts, StoredExportEffect effect, string installationId,
        JsonSerializerOptions json)
    {
        // Only a known, verified delivery effect with a receipt, an operation and a frozen
        // destination can prove completion. Anything less yields null.
        if (effect is not { EffectKind: "contentCentralDelivery", State: "verified", OutcomeKnown: true }
            || string.IsNullOrWhiteSpace(effect.ReceiptJson) || string.IsNullOrWhiteSpace(effect.OperationId)
            || string.IsNullOrWhiteSpace(installationId) || snapshot.Destination is not { } destination)
            return null;
        ContentCentralDocumentReceipt? receipt;
        // Malformed stored JSON counts as no proof rather than an error.
        try { receipt = JsonSerializer.Deserialize<ContentCentralDocumentReceipt>(effect.ReceiptJson, json); }
        catch (JsonException) { return null; }
        // The receipt is checked against the sealed primary PDF's byte length and SHA-256. If no
        // artifact is the primary document, there is no proof.
        var pdf = expectedArtifacts.FirstOrDefault(value => value.Role == ExportArtifactBuilder.PrimaryDocument);
        return receipt is not null && pdf is not null
            && receipt.ExportId == snapshot.ExportId
            && receipt.OperationId.Equals(effect.OperationId, StringComparison.OrdinalIgnoreCase)
            && receipt.CatalogId.Equals(destination.CatalogId, StringComparison.OrdinalIgnoreCase)
            && receipt.DocumentTypeId.Equals(destination.DocumentTypeId, StringComparison.OrdinalIgnoreCase)
            && ContentCentralRemoteText.IsRequired(receipt.DocumentId, 256)
            && receipt.ByteLength == pdf.Bytes
            && receipt.Sha256.Equals(pdf.Sha256, StringComparison.OrdinalIgnoreCase)
            ? new VerifiedContentCentralReceipt(receipt, effect.ReceiptJson, effect.OperationId, effect.RequestFingerprint)
            : null;
    }
}
