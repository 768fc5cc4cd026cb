/*
 * Defines the records for importing a legacy job: a request naming the source job and import, a
 * status carrying image counts and the teaching decision, and an internal manifest holding type
 * ids, examples, state and warnings.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// RecentPages defaults to 0 and ConnectionSource to null, so a caller may give only the two ids.
/// </summary>
public sealed record LegacyImportRequest(string SourceJobId, string ImportId, int RecentPages = 0, string? ConnectionSource = null);
public sealed record LegacyImportStatus(JobDefinition Job, string State, int TrainingImages, int RecentImages, int AnalyzedImages,
    IReadOnlyList<string> Warnings, string? Error, string SourceJobId, int RequestedRecentPages, bool TypeTeachingAdmitted,
    string? TeachingDecision, string? ConnectionSource = null);
/// <summary>
/// SkippedExamples defaults to null, so readers must handle a missing list as well as an empty one.
/// </summary>
internal sealed record LegacyImportManifest(string SourceJobId, string RootName, int RecentPages, Dictionary<string, string> TypeIds,
    List<LegacyExample> Examples, string State, List<string> Warnings, string? Error = null, bool TypeTeachingAdmitted = false,
    string? TeachingDecision = null, string? ConnectionSource = null, List<string>? SkippedExamples = null);
