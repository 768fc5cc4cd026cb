using System.Globalization;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Content Central as an export destination: how the engine's values become the server's typed
/// values, which bound document types a changed catalog would deliver wrongly, and when a stored
/// receipt proves a delivery committed.
/// </summary>
internal sealed partial class ContentCentralExportAdapter
{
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
        var verified = GetVerifiedReceiptForMetadataRecovery(snapshot, before);
        if (verified is null || verified.Receipt.DocumentId != receipt.DocumentId
            || !verified.Receipt.OperationId.Equals(receipt.OperationId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The Content Central metadata can only be sealed against its verified receipt.");
        _store.ReplaceSealedContentCentralMetadataAfterVerifiedReceipt(snapshot.ExportId, before, finalized,
            verified.ReceiptJson);
    }

    /// <summary>
    /// The value as Content Central's type holds it: text as it is, a whole number, a decimal (the
    /// last of a point or comma taken as the decimal mark) or a date (year first, or day and month
    /// in the order their sizes allow, month first when either would do).
    /// </summary>
    internal static bool TryTypedValue(string value, string remoteValueType, out object? typed)
    {
        var text = value.Trim();
        typed = null;
        switch (remoteValueType)
        {
            case "text":
                typed = value;
                return true;
            case "integer":
                if (long.TryParse(text.Replace(",", "", StringComparison.Ordinal), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out var whole))
                    typed = whole;
                return typed is not null;
            case "decimal":
                var mark = text.LastIndexOfAny(['.', ',']);
                var normal = mark < 0 || text.Count(c => c is '.' or ',') > 1 && text[mark] == text[text.IndexOfAny(['.', ','])]
                    ? text.Replace(",", "", StringComparison.Ordinal).Replace(".", "", StringComparison.Ordinal)
                    : text[..mark].Replace(",", "", StringComparison.Ordinal).Replace(".", "", StringComparison.Ordinal) + "." + text[(mark + 1)..];
                if (decimal.TryParse(normal, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out var number))
                    typed = number;
                return typed is not null;
            case "date":
                if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
                {
                    typed = iso;
                    return true;
                }
                var parts = text.Split('/', '-', '.');
                if (parts.Length != 3 || !int.TryParse(parts[0], out var first) || !int.TryParse(parts[1], out var second)
                    || !int.TryParse(parts[2], out var year) || parts[2].Length != 4)
                    return false;
                var (month, day) = first > 12 ? (second, first) : (first, second);
                if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
                    return false;
                typed = new DateOnly(year, month, day);
                return true;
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
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var type in binding.DocumentTypes)
        {
            var remote = definition.DocumentTypes.FirstOrDefault(value =>
                value.Id.Equals(type.RemoteDocumentTypeId, StringComparison.OrdinalIgnoreCase));
            string? reason = null;
            if (remote is null)
                reason = $"Content Central no longer has the document type {type.RemoteName}.";
            else if (!remote.CanAddDocuments)
                reason = $"Content Central's document type {remote.Name} no longer takes new documents.";
            else
            {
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
                var sent = type.Fields.Where(value => value.DeliverValue)
                    .Select(value => value.RemoteFieldId).ToHashSet(StringComparer.OrdinalIgnoreCase);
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
        if (effect is not { EffectKind: "contentCentralDelivery", State: "verified", OutcomeKnown: true }
            || string.IsNullOrWhiteSpace(effect.ReceiptJson) || string.IsNullOrWhiteSpace(effect.OperationId)
            || string.IsNullOrWhiteSpace(installationId) || snapshot.Destination is not { } destination)
            return null;
        ContentCentralDocumentReceipt? receipt;
        try { receipt = JsonSerializer.Deserialize<ContentCentralDocumentReceipt>(effect.ReceiptJson, json); }
        catch (JsonException) { return null; }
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
