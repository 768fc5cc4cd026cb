#region Using Directives
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
#endregion

namespace ZaldaRen.DocumentEngine;

/// <summary>Filing preview for one candidate document.</summary>
public sealed record ContentCentralFilingPreview(
    string ExternalDocumentTypeId,
    IReadOnlyList<string> LogicalFolders,
    string Filename,
    IReadOnlyList<string> Diagnostics);

/// <summary>Preview request with a document type ID, values and line items.</summary>
public sealed record ContentCentralFilingPreviewRequest(
    string DocumentTypeId,
    IReadOnlyList<ContentCentralTypedValue> Values,
    IReadOnlyList<ContentCentralLineItemRow> LineItems);

/// <summary>Set of filing previews for a catalog and its schema and filing revisions.</summary>
public sealed record ContentCentralFilingPreviewSet(
    string CatalogId,
    string SchemaRevision,
    string FilingRevision,
    IReadOnlyList<ContentCentralFilingPreview> Previews);

/// <summary>Provisioning plan with its changes, blockers, warnings and previews.</summary>
public sealed record ContentCentralProvisioningPlan(
    string PlanId,
    string ProposalFingerprint,
    string PlanFingerprint,
    string TargetSchemaRevision,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<ContentCentralPlanChange> Changes,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ContentCentralFilingPreview> Previews);
