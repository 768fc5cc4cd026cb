/*
 * Shared string constants for export destinations, filing modes, trigger modes, file choices, PDF
 * profiles, job states and cleanup kinds. Four sets group some of these constants so that an
 * incoming value can be tested for membership. The states (Frozen through Canceled) and the two
 * cleanup kinds belong to no set.
 */
using System.Collections.Generic;
namespace ZaldaRen.DocumentEngine;

internal static class ExportVocabulary
{
    public const string FileSystemDestination = "filesystem";
    public const string ContentCentralDestination = "content-central";
    public const string CloudDestination = "cloud";
    public const string ZaldaRenFiling = "zaldaRen";
    /// <summary>
    /// DestinationSchema and DestinationFiling share the value "destination", so a bare string
    /// can't tell them apart.
    /// </summary>
    public const string DestinationSchema = "destination";
    public const string DestinationFiling = "destination";
    public const string Manual = "manual";
    public const string Continuous = "continuous";
    public const string Scheduled = "scheduled";
    public const string SearchablePdf = "searchable-pdf";
    public const string PdfA2U = "pdfa-2u";
    public const string PdfDataText = "pdf-data-text";
    public const string PdfOnly = "pdf-only";
    public const string Frozen = "frozen";
    public const string Building = "building";
    public const string Delivering = "delivering";
    public const string Uncertain = "uncertain";
    public const string Failed = "failed";
    public const string Exported = "exported";
    public const string Purged = "purged";
    public const string Canceled = "canceled";
    public const string StagingCleanup = "staging-cleanup";
    public const string RetentionPurge = "retention-purge";

    /// <summary>
    /// These sets use the default string comparer, which is ordinal and case-sensitive, so "Cloud"
    /// isn't a member.
    /// </summary>
    public static readonly HashSet<string> TypeRouteKinds = new()
    {
        FileSystemDestination,
        ContentCentralDestination,
        CloudDestination
    };

    /// <summary>
    /// SearchablePdf and PdfA2U are absent here; they are listed under PdfProfiles instead.
    /// </summary>
    public static readonly HashSet<string> FileChoices = new()
    {
        PdfDataText,
        PdfOnly
    };

    public static readonly HashSet<string> TriggerModes = new()
    {
        Manual,
        Continuous,
        Scheduled
    };

    public static readonly HashSet<string> PdfProfiles = new()
    {
        SearchablePdf,
        PdfA2U
    };
}
