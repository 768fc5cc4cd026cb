/*
 * Immutable records that carry learning results between sessions: a resume value, two comparison
 * shapes for attempts, and a layout summary whose Memberships list is skipped by System.Text.Json
 * serialization.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ZaldaRen.CloudSemanticProtocol;

namespace ZaldaRen.DocumentEngine;

/// <summary>One session's resume value: the session it came from and its settled evidence.</summary>
public sealed record LearningResume(string FromSession, LearningSettledEvidence Settled);

/// <summary>
/// Comparison holding an Id, when it was recorded, and the candidate attempts.
/// </summary>
public sealed record LearningTypeComparison(string Id, DateTimeOffset RecordedAt, IReadOnlyList<LearningCandidate> Attempts);
/// <summary>
/// Unlike the type comparison, this names a Target and holds measurements rather than candidates.
/// </summary>
public sealed record LearningAttemptComparison(string Id, string Target, DateTimeOffset RecordedAt, IReadOnlyList<LearningAttemptMeasurement> Attempts);

/// <summary>Layouts the model found, with their coverage and observed use.</summary>
public sealed record LearnedLayouts(
    int Found, int DocumentsCovered, int DocumentsSeen, int Typed,
    IReadOnlyList<LearnedLayoutSummary> Top, int ConfirmedHeld = 0, string ConfirmedHoldReason = null,
    LearningLayoutObservedUse ObservedUse = null,
    IReadOnlyDictionary<string,int> TypeLayouts = null,
    IReadOnlyDictionary<string,string> TypeIds = null,
    [property: System.Text.Json.Serialization.JsonIgnore] IReadOnlyList<LayoutMembership> Memberships = null,
    bool SummaryPending = false);

/// <summary>
/// Counts documents per string key, with a version number and a row total.
/// </summary>
public sealed record LearningLayoutObservedUse(int Version, IReadOnlyDictionary<string,int> TypeDocuments, int FullTableRows);
