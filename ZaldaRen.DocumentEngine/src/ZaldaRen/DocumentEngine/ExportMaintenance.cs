/*
 * Records for export maintenance: a batch groups claims and takes its lease token from the first
 * one, and a work item pairs one claim with its snapshot, paths, due time and artifacts.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed record ExportMaintenanceBatch(
    IReadOnlyList<ExportMaintenanceClaim> Claims)
{
    /// <summary>
    /// Claims must not be empty, or First and LeaseToken throw.
    /// </summary>
    public ExportMaintenanceClaim First => Claims[0];

    public string LeaseToken => Claims[0].LeaseToken;

    public IReadOnlyList<string> WorkIds
    {
        // Builds a new list in claim order on every read.
        get
        {
            var items = new List<string>();
            items.AddRange(Claims.Select(claim => claim.WorkId));
            return items.AsReadOnly();
        }
    }
}

internal sealed record ExportMaintenanceWorkItem(
    ExportMaintenanceClaim Claim,
    ExportSnapshot Snapshot,
    string ExportState,
    string RootPath,
    string LocalPackagePath,
    DateTimeOffset DueAtUtc,
    IReadOnlyList<ExportArtifact> Artifacts);
