using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Summary of one exported document: its identity, naming, destination,
/// artifacts and remote, recovery and maintenance state.
/// </summary>
public sealed record ExportDocumentSummary(
    string ExportId,
    string JobId,
    string? JobName,
    string? BatchId,
    string DocumentId,
    string DocumentType,
    string State,
    string PreferredBaseName,
    string ResolvedBaseName,
    IReadOnlyList<string> LogicalFolders,
    DateTimeOffset FrozenAtUtc,
    DateTimeOffset? VerifiedAtUtc,
    string DestinationLocator,
    string LocalPackagePath,
    DateTimeOffset? PurgeEligibleAtUtc,
    string? FailureCode,
    string? FailureMessage,
    IReadOnlyList<ExportArtifact> Artifacts,
    string DestinationKind = "filesystem",
    string? RemoteDocumentId = null,
    string? RealizedFilename = null,
    IReadOnlyList<string>? RealizedLogicalFolders = null,
    string? DisplayFilename = null,
    string? RemoteIndexingState = null,
    string? RemoteWorkflowState = null,
    string? RemoteEffectState = null,
    string? LocalRecoveryState = null,
    bool? RemoteOutcomeKnown = null,
    bool? RemoteCancelable = null,
    bool? RemoteReturnable = null,
    string? RemoteRecoveryAction = null,
    string? MaintenanceState = null,
    string? MaintenanceKind = null,
    string? MaintenanceMessage = null,
    int? MaintenanceAttemptCount = null,
    DateTimeOffset? MaintenanceNextAttemptAtUtc = null,
    string? Route = null,
    string? ExceptionReason = null,
    string? ExceptionReasonText = null,
    string? TeachId = null,
    bool? DocumentDeleted = null,
    string? DestinationRoot = null,
    string? CloudDestinationId = null);
