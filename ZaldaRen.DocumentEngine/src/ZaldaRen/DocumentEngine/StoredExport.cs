/*
 * Declares three immutable positional records for a stored export, a per-destination effect and a
 * leased maintenance work item. They carry data only, with no behavior beyond record value
 * equality.
 */
using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Record equality compares Artifacts by reference, so two exports with equal but separate artifact
/// lists are not equal.
/// </summary>
internal sealed record StoredExport(
    ExportSnapshot Snapshot,
    string State,
    DateTimeOffset? VerifiedAtUtc,
    string? DestinationLocator,
    string? LocalPackagePath,
    DateTimeOffset? PurgeEligibleAtUtc,
    string? FailureCode,
    string? FailureMessage,
    IReadOnlyList<ExportArtifact> Artifacts,
    int AttemptCount);

internal sealed record StoredExportEffect(
    string EffectId,
    string ExportId,
    string EffectKind,
    string DestinationBindingId,
    string State,
    int AttemptCount,
    string OperationId,
    string RequestFingerprint,
    bool OutcomeKnown,
    string? RetryAfter,
    string? ReconciliationToken,
    string? FailureCode,
    string? ReceiptJson);

internal sealed record ExportMaintenanceClaim(
    string WorkId,
    string Kind,
    string? ExportId,
    string LeaseToken,
    int AttemptCount,
    long EstimatedArtifactBytes,
    DateTimeOffset LeaseExpiresAtUtc);
