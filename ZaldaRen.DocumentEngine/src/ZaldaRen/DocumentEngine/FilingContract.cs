/*
 * Immutable records carrying filing and export outcomes: target folders and a preferred name with
 * diagnostics, export eligibility with blockers and routes, a disambiguated name, and produced
 * artifacts with size and SHA-256 hash.
 */
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

public sealed record FilingDiagnostic(string Code, string Message, string Severity = "error");

public sealed record FilingResult(
    IReadOnlyList<string> LogicalFolders,
    string PreferredBaseName,
    IReadOnlyList<FilingDiagnostic> Diagnostics)
{
    /// <summary>
    /// Computed and kept out of JSON; false only when a diagnostic's Severity is exactly "error",
    /// so an empty list is valid.
    /// </summary>
    [JsonIgnore]
    public bool Valid => Diagnostics.All(item => item.Severity != "error");
}

public sealed record ExportReadiness(
    bool Eligible,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> AuthorizedRoutes,
    IReadOnlyList<string>? Exceptions = null);

public sealed record ExportName(
    string PreferredBaseName,
    string ResolvedBaseName,
    string Disambiguator,
    IReadOnlyList<string> LogicalFolders);

public sealed record ExportArtifact(
    string Role,
    string FileName,
    string MediaType,
    long Bytes,
    string Sha256,
    string? Profile = null);
