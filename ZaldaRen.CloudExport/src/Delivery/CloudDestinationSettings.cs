namespace ZaldaRen.CloudExport.Delivery;

using ZaldaRen.CloudExport.Storage;

/// <summary>
/// Settings for a new cloud destination: the job, the configured account and the
/// target location.
/// </summary>
/// <param name="FieldMap">
/// Optional per-destination property-column names. Null when none is given.
/// </param>
public sealed record CloudDestinationSettings(
    string JobId,
    string AccountId,
    string LocationId,
    string LocationPath,
    bool SendValues = true,
    bool Enabled = true,
    IReadOnlyList<FieldMapping>? FieldMap = null);
