/*
 * Holds the fixed default deadlines, the cleanup retry delay bounds and the capability and scope
 * names that the workflow and recovery paths each list as required, plus a token factory for job
 * fields and two small result records.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class ContentCentralIntegrationManager : IDisposable
{
    private static readonly TimeSpan DefaultBoundPreviewDeadline = TimeSpan.FromSeconds(105);
    private static readonly TimeSpan DefaultConnectionDeadline = TimeSpan.FromSeconds(50);
    private static readonly TimeSpan DefaultProposalDeadline = TimeSpan.FromSeconds(105);
    private static readonly TimeSpan DefaultApplyDeadline = TimeSpan.FromMinutes(9);
    /// <summary>
    /// Cleanup retries start from a 5-second delay, with 5 minutes given as the maximum delay.
    /// </summary>
    private static readonly TimeSpan DefaultCredentialCleanupRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaximumCredentialCleanupRetryDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CredentialCleanupShutdownGateWait = TimeSpan.FromMilliseconds(250);
    private static readonly string[] RequiredWorkflowCapabilities =
    [
        "readCatalogs",
        "readSchema",
        "serverAuthoritativeFiling",
        "reserveDocument",
        "uploadDocument",
        "commitDocument",
        "reconcileDocument",
        "returnRealizedFilingReceipt"
    ];
    private static readonly string[] RequiredWorkflowScopes =
    [
        "connection.read",
        "catalogs.read",
        "documents.create"
    ];
    /// <summary>
    /// Recovery lists three capabilities, including connectionRead, which the workflow list does
    /// not contain.
    /// </summary>
    private static readonly string[] RequiredRecoveryCapabilities =
    [
        "connectionRead",
        "reconcileDocument",
        "returnRealizedFilingReceipt"
    ];
    /// <summary>
    /// The recovery scopes are a subset of the workflow scopes; documents.create is required in
    /// both lists.
    /// </summary>
    private static readonly string[] RequiredRecoveryScopes =
    [
        "connection.read",
        "documents.create"
    ];

    /// <summary>
    /// Builds a "field" token from the field's Id and the optional format; a field named Amount
    /// gets the text "Unknown Amount".
    /// </summary>
    internal static FilingToken FieldToken(JobFieldDefinition field, string? format = null) =>
        new("field", null, field.Id, format, $"Unknown {field.Name}");

    /// <summary>
    /// Reports separately whether cleanup work is still pending and whether the last pass made
    /// progress.
    /// </summary>
    private readonly record struct CredentialCleanupDrainResult(bool Pending, bool Progressed);

    private sealed record ContentCentralFilingCompatibilityResult(bool Compatible, bool UsesOptionalField);
}
