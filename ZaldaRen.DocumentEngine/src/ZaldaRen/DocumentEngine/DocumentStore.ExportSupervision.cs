/*
 * Declares the export maintenance summary record, whose kind, attention code and next attempt time
 * may be null.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private sealed record ExportMaintenanceSummary(
        string State,
        string? Kind,
        string? AttentionCode,
        string Message,
        int AttemptCount,
        DateTimeOffset? NextAttemptAtUtc);
}
