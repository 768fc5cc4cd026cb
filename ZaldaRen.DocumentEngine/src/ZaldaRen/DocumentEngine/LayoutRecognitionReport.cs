using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

/// <summary>What running the recogniser over a folder of labelled layout evidence found.</summary>
public sealed record LayoutRecognitionReport(
    int Typed,
    int Wrong,
    int Refused,
    int Documents,
    IReadOnlyList<string> Misses,
    int LayoutOnly = 0,
    IReadOnlyDictionary<string, int>? RefusalReasons = null);

/// <summary>
/// How a producer stage did against what the file name says, grouped by where the job's material points.
/// </summary>
/// <param name="Agreed">Of the ones checked, how many were the same type as the name.</param>
/// <param name="Accuracy">Agreed over checked, or null when the name says nothing about this fact.</param>
/// <param name="Coverage">Of every layout in the phase, how many were checked at all.</param>
/// <param name="Note">
/// What the name DIDN'T say — e.g. "assignment could not be read from the
/// name: 3". A rate without its denominator invites the wrong conclusion.
/// </param>
public sealed record JobAreaAccuracy(
    string Area,
    int Seen,
    int Checked,
    int Agreed,
    double? Accuracy,
    double Coverage,
    string Note);

/// <summary>
/// What building the layout index cost.
/// </summary>
/// <param name="Mode">"serial" is one engine call per file; "parallel" is the same work fanned out, one conversion per file.</param>
/// <param name="VerifyMilliseconds">how long the exact pass behind the report would take to land the rest.</param>
/// <param name="Note">names the measurement's limit.</param>
/// <param name="Confirmations">guess confirmations the foreground work recorded — how far the conclusions got.</param>
public sealed record LayoutIndexBuildReport(string Mode, long Milliseconds, int Layouts, int Joined, int Answered, int Deferred, int Confirmations, long VerifyMilliseconds, string Note);

/// <summary>One layer of the layout chain, scored over the labelled dataset.</summary>
/// <param name="Kind">What was asked: "location" or "assignment".</param>
/// <param name="Labels">How many label groups that covered.</param>
/// <param name="Right">it agreed with the label</param>
/// <param name="Wrong">it disagreed</param>
/// <param name="Declined">it found no location</param>
public sealed record LayoutReplayKind(string Kind, int Labels, int Right, int Wrong, int Declined);
