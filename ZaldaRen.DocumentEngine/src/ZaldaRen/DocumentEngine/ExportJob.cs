/*
 * Holds an export job's settings as an immutable record, plus per-document-type routes. RouteFor
 * hands the whole record to ExportTypeRoutes.Resolve to get the route for one document type.
 */
namespace ZaldaRen.DocumentEngine;

public sealed record ExportJobSettings(
    string JobId,
    string DestinationRoot,
    string TriggerMode,
    string PdfProfile,
    int? RetentionDays,
    FilingPlan FilingPlan,
    DateTimeOffset UpdatedAt,
    string? ScheduleLocalTime = null,
    string? ScheduleTimeZone = null,
    bool Enabled = true,
    string? LocalStoreRoot = null,
    string DestinationKind = "filesystem",
    string? DestinationBindingId = null,
    long Revision = 0,
    ExportAutomaticHold? AutomaticHold = null,
    ExportAutomaticHold? AutomaticNote = null,
    string? ExceptionsRoot = null,
    string Files = "pdf-data-text")
{
    private readonly IReadOnlyList<ExportTypeRoute> _typeRoutes = Array.Empty<ExportTypeRoute>();

    public IReadOnlyList<ExportTypeRoute> TypeRoutes
    {
        get => _typeRoutes;
        // A null assignment becomes an empty array, so TypeRoutes is never null when read.
        init => _typeRoutes = value ?? Array.Empty<ExportTypeRoute>();
    }

    public IReadOnlyList<ExportRouteHold> RouteHolds { get; init; }
    /// <summary>
    /// The type id may be null; Resolve receives every setting, not only TypeRoutes.
    /// </summary>
    public ExportResolvedRoute RouteFor(string? documentTypeId) => ExportTypeRoutes.Resolve(this, documentTypeId);
}

public sealed record ExportTypeRoute(
    string DocumentTypeId,
    string Kind,
    string? DestinationRoot = null,
    string? CloudDestinationId = null);
