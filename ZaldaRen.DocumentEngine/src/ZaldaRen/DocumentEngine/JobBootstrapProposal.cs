/*
 * Immutable record holding proposed document type definitions and notes, with optional workflow,
 * checks, document counts, discoveries, evidence and schema decision receipts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Optional lists default to null, not empty, so callers must null-check before enumerating them;
/// both counts default to zero.
/// </summary>
public sealed record JobBootstrapProposal(
    IReadOnlyList<JobDocumentTypeDefinition> DocumentTypes,
    IReadOnlyList<string> Notes,
    string? LikelyWorkflow = null,
    IReadOnlyList<string>? SuggestedTypeChecks = null,
    int DocumentsAvailable = 0,
    int DocumentsRead = 0,
    IReadOnlyList<TypeDiscovery>? Discoveries = null,
    IReadOnlyList<BootstrapFieldKindEvidence>? FieldKindEvidence = null,
    IReadOnlyList<SetupSchemaDecisionReceipt>? SchemaDecisions = null);
