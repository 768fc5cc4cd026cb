/*
 * Declares immutable records that carry learning-capability, layout catch-up, learning-effort and
 * job-speed figures. The records hold values as given and do not check ranges or recompute
 * anything. Records compare by value, member by member.
 */
using System;
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

public sealed record LearningCapabilityArea(
    string Area,
    int    Weight,
    int    Tasks,
    int    KnownScopes,
    int    ValidatedScopes,
    double Coverage);

/// <summary>
/// Equality compares Areas by list reference, not by item, so two reports with equal but separate
/// lists are unequal.
/// </summary>
public sealed record LearningCapabilityReport(
    int                                 Version,
    int                                 Score,
    double                              Coverage,
    string                              EvaluationState,
    IReadOnlyList<LearningCapabilityArea> Areas);

public sealed record LayoutCatchUpReport(
    bool EvidenceChanged,
    bool CaughtUp,
    int  WaitedMilliseconds);

/// <summary>
/// Nothing here ties PerHundredPages to Pages and Corrections, so all three must be kept consistent
/// when built.
/// </summary>
public sealed record LearningEffortPoint(
    string         BatchId,
    DateTimeOffset StartedAt,
    int            Pages,
    int            Corrections,
    double         PerHundredPages);

public sealed record LearningEffort(
    string                              JobId,
    bool                                EnoughToTrend,
    IReadOnlyList<LearningEffortPoint>  Batches);

/// <summary>
/// PagesPerMinute and RecognisedShare are stored as given and are not derived from the counts
/// beside them.
/// </summary>
public sealed record JobSpeedPoint(
    string         BatchId,
    DateTimeOffset CompletedAt,
    int            Pages,
    int            Documents,
    double         PagesPerMinute,
    int            RecognisedWithoutReader,
    double         RecognisedShare);
