/*
 * Carries one delivery's identifiers, retry timing, filing result and outcome text together as a
 * single value with init-only properties.
 */
namespace ZaldaRen.CloudExport.Delivery;

/// <summary>
/// As a positional record, two instances are equal only when all sixteen values match, UpdatedUtc
/// included.
/// </summary>
public sealed record CloudDelivery(
    string DeliveryId,
    string DestinationId,
    string JobId,
    string ExportId,
    string DocumentLabel,
    DateTimeOffset ExportedUtc,
    string State,
    int Attempts,
    DateTimeOffset NextAttemptUtc,
    string FiledPath,
    string FileName,
    string WebUrl,
    string Outcome,
    string Failure,
    string Warning,
    DateTimeOffset UpdatedUtc);
