/*
 * Holds the measured totals of a validated image-region set and the configurable limits for one
 * page-evidence round. Each limit defaults to its absolute ceiling, and Validate checks that a
 * configured set stays within those ceilings and is internally consistent.
 */
using System.Text.Json;

namespace ZaldaRen.CloudSemanticProtocol;

/// <summary>
/// Measured totals and source identities for one validated set of cloud image regions.
/// </summary>
public sealed record ValidatedCloudImageRegions(
    int ImageBytes,
    long ImagePixels,
    int OcrCharacters,
    int WordCount,
    IReadOnlyList<CloudPageEvidenceSourceIdentity> SourceIdentities);

/// <summary>
/// Guardrails for a page-evidence round.
/// </summary>
public sealed record CloudPageEvidenceBounds(
    int MaximumRegions = CloudPageEvidenceBounds.AbsoluteMaximumRegions,
    int MaximumImageBytes = CloudPageEvidenceBounds.AbsoluteMaximumImageBytes,
    int MaximumImageBytesPerRegion = CloudPageEvidenceBounds.AbsoluteMaximumImageBytesPerRegion,
    long MaximumPixels = CloudPageEvidenceBounds.AbsoluteMaximumPixels,
    long MaximumPixelsPerRegion = CloudPageEvidenceBounds.AbsoluteMaximumPixelsPerRegion,
    int MaximumOcrCharacters = CloudPageEvidenceBounds.AbsoluteMaximumOcrCharacters,
    int MaximumWords = CloudPageEvidenceBounds.AbsoluteMaximumWords,
    int MaximumSchemaCharacters = CloudPageEvidenceBounds.AbsoluteMaximumSchemaCharacters,
    int MaximumResponseBytes = CloudPageEvidenceBounds.AbsoluteMaximumResponseBytes)
{
    /// <summary>
    /// This ceiling has no matching constructor parameter, so a round cannot lower or raise it.
    /// </summary>
    public const int AbsoluteMaximumBodyBytes = 24 * 1024 * 1024;
    public const int AbsoluteMaximumRegions = 8;

    /// <summary>Total request media across all submitted regions.</summary>
    public const int AbsoluteMaximumImageBytes = 16 * 1024 * 1024;

    /// <summary>Media budget for one submitted region.</summary>
    public const int AbsoluteMaximumImageBytesPerRegion = 4 * 1024 * 1024;

    /// <summary>Total pixels across all submitted regions.</summary>
    public const long AbsoluteMaximumPixels = 50_000_000;

    /// <summary>Pixel budget for a single submitted region.</summary>
    public const long AbsoluteMaximumPixelsPerRegion = 20_000_000;
    /// <summary>
    /// These ceilings also serve as the defaults, so a record built with no arguments already
    /// passes Validate.
    /// </summary>
    public const int AbsoluteMaximumOcrCharacters = 500_000;
    public const int AbsoluteMaximumWords = 50_000;
    public const int AbsoluteMaximumSchemaCharacters = 32_000;
    public const int AbsoluteMaximumResponseBytes = 16 * 1024 * 1024;

    public const string PrivacyContractVersion = "zaldaren-cloud-page-evidence-v2";

    /// <summary>
    /// Returns normally when every limit is acceptable, and otherwise throws one fixed error code
    /// without naming which limit failed. Example: lowering MaximumImageBytes to 2 MiB while
    /// leaving the 4 MiB per-region default fails, because a region budget may not exceed the
    /// total.
    /// </summary>
    public void Validate()
    {
        // Each limit must lie between 1 and its absolute ceiling, so zero and negative values are
        // rejected. Each per-region budget must also not exceed its matching total.
        if (MaximumRegions is < 1 or > AbsoluteMaximumRegions ||
            MaximumImageBytes is < 1 or > AbsoluteMaximumImageBytes ||
            MaximumImageBytesPerRegion is < 1 or > AbsoluteMaximumImageBytesPerRegion ||
            MaximumImageBytesPerRegion > MaximumImageBytes ||
            MaximumPixels is < 1 or > AbsoluteMaximumPixels ||
            MaximumPixelsPerRegion is < 1 or > AbsoluteMaximumPixelsPerRegion ||
            MaximumPixelsPerRegion > MaximumPixels ||
            MaximumOcrCharacters is < 1 or > AbsoluteMaximumOcrCharacters ||
            MaximumWords is < 1 or > AbsoluteMaximumWords ||
            MaximumSchemaCharacters is < 1 or > AbsoluteMaximumSchemaCharacters ||
            MaximumResponseBytes is < 1 or > AbsoluteMaximumResponseBytes)
            throw new InvalidOperationException("cloud_page_evidence_bounds_are_invalid");
    }
}
