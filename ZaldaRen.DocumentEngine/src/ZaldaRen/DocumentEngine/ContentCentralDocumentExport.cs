/*
 * Checks text returned by the remote content service and models the results of a document export:
 * a receipt for a committed document, the state of an export operation, and exceptions for API
 * failures, upload timeouts and delivery failures. The text checks reject nulls, overlong strings,
 * and control or bidirectional formatting characters. They can also total lengths across a list
 * against a shared budget. The exceptions carry retry hints: whether a retry is allowed, the
 * earliest retry time, and whether the outcome is known.
 */
namespace ZaldaRen.DocumentEngine;

internal static class ContentCentralRemoteText
{
    internal const int MaximumCatalogWarningLength = 2_000;
    /// <summary>
    /// Cap on the combined length of all catalog warnings, whereas the constant above limits each
    /// one.
    /// </summary>
    internal const long MaximumCatalogWarningCharacters = 200_000;
    internal const int MaximumReceiptRevisionLength = 256;
    internal const int MaximumReceiptVersionLength = 64;
    internal const long MaximumReceiptTextCharacters = 32_768;

    /// <summary>
    /// Rejects null, empty and whitespace-only values before applying the length and character
    /// checks.
    /// </summary>
    internal static bool IsRequired(string? value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value) && IsSafe(value, maximumLength);

    /// <summary>
    /// Null passes, but an empty string also passes because IsSafe accepts it.
    /// </summary>
    internal static bool IsOptional(string? value, int maximumLength) =>
        value is null || IsSafe(value, maximumLength);

    /// <summary>
    /// Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane uses
    /// two of the limit.
    /// </summary>
    internal static bool IsSafe(string? value, int maximumLength) =>
        value is not null
        && value.Length <= maximumLength
        && !value.Any(IsUnsafeControl);

    internal static bool IsReceiptStatus(string value) =>
        value is "pending" or "queued" or "retrying" or "completed" or "unknown";

    /// <summary>
    /// The running total is passed by ref so that one budget can span several calls. On false it
    /// may already include the value that went over. Example with a cap of 10: "abcd" then "efghij"
    /// gives 4 then 10, which is not over, so the result is true. Adding "k" gives 11 and returns
    /// false.
    /// </summary>
    internal static bool TryAccumulateRequired(
        IEnumerable<string>? values,
        int maximumLength,
        ref long characters,
        long maximumCharacters)
    {
        if (values is null)
        {
            return false;
        }

        foreach (var value in values)
        {
            if (!IsRequired(value, maximumLength))
            {
                return false;
            }

            characters += value.Length;
            if (characters > maximumCharacters)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Besides control characters, this rejects the Arabic letter mark, the left-to-right and
    /// right-to-left marks, the embedding and override range, and the range that begins with the
    /// isolate controls.
    /// </summary>
    private static bool IsUnsafeControl(char character) =>
        char.IsControl(character)
        || character is '\u061C' or '\u200E' or '\u200F'
        || character is >= '\u202A' and <= '\u202E'
        || character is >= '\u2066' and <= '\u206F';
}

public sealed record ContentCentralDocumentReceipt(
    string OperationId,
    string ExportId,
    string DocumentId,
    string CatalogId,
    string DocumentTypeId,
    IReadOnlyList<string> LogicalFolders,
    string Filename,
    string DisplayFilename,
    string VersionId,
    string VersionNumber,
    long ByteLength,
    string Sha256,
    DateTimeOffset CommittedAtUtc,
    string DeliverySchemaRevision,
    string FilingRuleRevision,
    string IndexingState,
    string WorkflowState);

public sealed record ContentCentralDocumentExportOperation(
    string OperationId,
    string ExportId,
    string State,
    bool OutcomeKnown,
    string ContentState,
    ContentCentralDocumentReceipt? Receipt,
    string? ErrorCode,
    string? ErrorMessage,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

internal sealed class ContentCentralApiException(
    System.Net.HttpStatusCode statusCode,
    string code,
    string message,
    bool retryable,
    bool provesNoRemoteEffect = false,
    DateTimeOffset? retryNotBeforeUtc = null,
    bool retryAfterAuthoritative = false) : Exception(message)
{
    public System.Net.HttpStatusCode StatusCode { get; } = statusCode;
    public string Code { get; } = code;
    public bool Retryable { get; } = retryable;
    public bool ProvesNoRemoteEffect { get; } = provesNoRemoteEffect;
    public DateTimeOffset? RetryNotBeforeUtc { get; } = retryNotBeforeUtc;
    public bool RetryAfterAuthoritative { get; } = retryAfterAuthoritative;
    public string? RequestId { get; init; }
    /// <summary>
    /// Defaults to true unless an initializer sets it otherwise.
    /// </summary>
    public bool StructuredError { get; init; } = true;
}

/// <summary>
/// Deriving from OperationCanceledException means handlers that catch cancellation also catch this
/// timeout.
/// </summary>
internal sealed class ContentCentralUploadTimeoutException(
    string message,
    Exception inner) : OperationCanceledException(message, inner);

internal sealed class ContentCentralDeliveryException : Exception
{
    public ContentCentralDeliveryException(
        string code,
        string message,
        bool retryable,
        bool outcomeKnown,
        Exception? inner = null,
        DateTimeOffset? retryNotBeforeUtc = null) : base(message, inner)
    {
        Code = code;
        Retryable = retryable;
        OutcomeKnown = outcomeKnown;
        RetryNotBeforeUtc = retryNotBeforeUtc;
    }

    public string Code { get; }
    public bool Retryable { get; }
    public bool OutcomeKnown { get; }
    public DateTimeOffset? RetryNotBeforeUtc { get; }
    public string? OperatorMessage { get; init; }
}

internal sealed record ContentCentralReceiptObservation(
    string IndexingState,
    string WorkflowState)
{
    public bool HasUnknown => IndexingState == "unknown" || WorkflowState == "unknown";
    /// <summary>
    /// The newline separator keeps distinct pairs distinct only while neither state contains a
    /// newline.
    /// </summary>
    public string Key => IndexingState + "\n" + WorkflowState;
}
