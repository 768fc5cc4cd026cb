/*
 * Declares immutable records that summarize a processed batch: its totals and timings, each page's
 * document-boundary decision, and each document's position and status flags.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldaRen.CloudSemanticProtocol;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

public sealed record BatchWorkspaceOverview(
    string BatchId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    int DocumentCount,
    int PageCount,
    int ReadyDocumentCount,
    int ReviewDocumentCount,
    IReadOnlyList<string> Warnings,
    PipelineTimings Timings);

public sealed record BatchPageSummary(
    int Number,
    string PreviewPath,
    bool StartsNewDocument,
    double BoundaryConfidence,
    IReadOnlyList<string> BoundaryReasons);

/// <summary>
/// NeedsTeaching defaults to false, so callers may construct this record with only five arguments.
/// </summary>
public sealed record BatchDocumentIndexItem(
    string Id,
    int Position,
    int PageCount,
    bool Ready,
    bool NeedsReview,
    bool NeedsTeaching = false);
