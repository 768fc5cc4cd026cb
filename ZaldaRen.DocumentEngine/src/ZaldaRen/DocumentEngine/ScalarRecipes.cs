/*
 * Records carry the outcome of a scalar extraction: spans that point into lines, trace entries for
 * each step, and a result that either answers with a value or declines.
 */
using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Locates text by a line index plus a start offset and a length.
/// </summary>
internal sealed record ScalarRecipeSpan(int LineIndex, int Start, int Length);

internal sealed record ScalarRecipeTrace(
    string Branch,
    string Source,
    string Step,
    string Value,
    string? Decline = null)
{
    public IReadOnlyList<ScalarRecipeSpan> Spans { get; init; } = Array.Empty<ScalarRecipeSpan>();
    public IReadOnlyList<ScalarRecipeSpan> ContextSpans { get; init; } = Array.Empty<ScalarRecipeSpan>();
    public ScalarRecipeBox? SelectionRegion { get; init; }
    public IReadOnlyList<int> MatchingLines { get; init; }
}

internal sealed record ScalarRecipeResult(
    string? Value,
    string Branch,
    IReadOnlyList<ScalarRecipeSpan> Spans,
    IReadOnlyList<ScalarRecipeTrace> Trace,
    string? Decline)
{
    /// <summary>
    /// Answered needs no decline and a non-null value, so an empty string still counts as an
    /// answer.
    /// </summary>
    internal bool Answered => Decline is null && Value is not null;
    public IReadOnlyList<ScalarRecipeSpan> ContextSpans { get; init; } = Array.Empty<ScalarRecipeSpan>();
    public string Disposition { get; init; } = "source-text";
    public IReadOnlyList<ScalarRecipeSpan> AbsenceSpans { get; init; } = Array.Empty<ScalarRecipeSpan>();
    /// <summary>
    /// An absence is an answered empty value whose disposition is "source-backed-absence" and that
    /// cites at least one absence span.
    /// </summary>
    internal bool IsAbsence => Answered && Disposition == "source-backed-absence" && Value == "" && AbsenceSpans.Count > 0;
}

internal sealed record ScalarRecipePageEvidence(
    string Snapshot,
    int Width,
    int Height,
    IReadOnlyList<ScalarRecipeLineEvidence> Lines);

internal sealed record ScalarRecipePosition(double X, double Y);
