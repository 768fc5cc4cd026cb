namespace ZaldaRen.CloudExport.Delivery;

using ZaldaRen.CloudExport.Storage;

/// <summary>
/// Where an export is headed and what goes. Identity is DestinationId; LocationId is the
/// location a delivery targets, LocationPath its readable path. This is kept separate from
/// the cloud account: the account stays reusable and small, while everything about a
/// particular export hangs off the destination (job, location, send flag, a from and a
/// doneness anchor).
/// </summary>
/// <param name="SendFromUtc">
/// The point from which values are sent again. Null means no catch-up.
/// </param>
/// <param name="DiscoveredThroughUtc">
/// The doneness watermark up to which fields are known to be on the receiving side.
/// Null until the first confirmation.
/// </param>
/// <param name="FieldMap">
/// Optional per-destination property-column names for this destination's fields. Null for a
/// destination without one.
/// </param>
public sealed record CloudDestination(
    string DestinationId,
    string JobId,
    string AccountId,
    string Kind,
    string LocationId,
    string LocationPath,
    bool SendValues,
    bool Enabled,
    DateTimeOffset? SendFromUtc,
    DateTimeOffset? DiscoveredThroughUtc,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<FieldMapping>? FieldMap = null);
