/*
 * Immutable records that carry a connection's setup values, a summary with its scopes, and a set
 * of size and count limits with supported algorithm and profile lists.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// All four members are plain strings, and nothing here checks them, so null or empty values pass
/// through as given.
/// </summary>
public sealed record ContentCentralConnectionSetup(
    string DisplayName,
    string BaseUrl,
    string CredentialReference,
    string RedactedKeyPrefix);

/// <summary>
/// Record equality compares Scopes by reference, so two summaries whose scope lists hold the same
/// items are still unequal if the list instances differ.
/// </summary>
public sealed record ContentCentralConnectionSummary(
    string Id,
    string Name,
    IReadOnlyList<string> Scopes,
    string CatalogGrantMode);

/// <summary>
/// Byte and character limits are long while count limits are int; no bounds are enforced here, so
/// zero or negative values are kept.
/// </summary>
public sealed record ContentCentralLimits(
    long MaximumUploadBytes,
    int MaximumPendingDocumentExports,
    long MaximumPendingDocumentExportBytes,
    int MaximumRetainedDocumentExports,
    long MaximumRetainedDocumentExportRequestBytes,
    int MaximumPageSize,
    int MaximumCatalogDocumentTypes,
    int MaximumCatalogFields,
    int MaximumCatalogChoices,
    long MaximumCatalogChoiceCharacters,
    long MaximumProvisioningPlanRequestBytes,
    long MaximumProvisioningProposalTextCharacters,
    int MaximumOutstandingProvisioningPlans,
    int MaximumRetainedProvisioningPlans,
    long MaximumRetainedProvisioningPlanBytes,
    int ProvisioningPlanRetentionDays,
    IReadOnlyList<string> DigestAlgorithms,
    IReadOnlyList<string> PdfProfiles);
