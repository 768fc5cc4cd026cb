/*
 * Declares immutable records for mapping proposals: a destination binding with blockers and an
 * optional plan, per-object mapping decisions with candidate remote matches, a chosen
 * local-to-remote document type with its field map, and a pending decision keyed by job,
 * connection, plan and plan fingerprint.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The three apply values are optional and stay null unless given.
/// </summary>
public sealed record PendingContentCentralProposalDecision(
    string JobId,
    string ConnectionId,
    string PlanId,
    string PlanFingerprint,
    string? ApplyIdempotencyKey = null,
    string? ApplyState = null,
    string? ApplyOperationId = null);

public sealed record ContentCentralBindingProposal(
    JobDestinationBinding Binding,
    IReadOnlyList<string> Blockers,
    ContentCentralProvisioningPlan? Plan = null,
    IReadOnlyList<ContentCentralMappingDecision>? Mappings = null);

/// <summary>
/// Message, Candidates and ParentLocalDocumentTypeId default to null when omitted.
/// </summary>
public sealed record ContentCentralMappingDecision(
    string ObjectKind,
    string LocalId,
    string LocalName,
    string Classification,
    string? RemoteId,
    string? RemoteName,
    string? Message = null,
    IReadOnlyList<ContentCentralMappingCandidate>? Candidates = null,
    string? ParentLocalDocumentTypeId = null);

public sealed record ContentCentralMappingCandidate(string RemoteId, string RemoteName, string Compatibility);

public sealed record ContentCentralMappingChoice(string LocalDocumentTypeId, string RemoteDocumentTypeId, IReadOnlyDictionary<string, string> Fields);
