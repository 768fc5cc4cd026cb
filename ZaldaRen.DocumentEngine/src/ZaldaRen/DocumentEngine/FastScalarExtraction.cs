/*
 * Plain data records: field name and description pairs, scored text spans, and a result holding
 * run settings, timings and candidate lists per key.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

internal sealed record FastScalarField(string Name, string Description);
internal sealed record FastScalarCandidate(string Text, int Start, int End, double Confidence);
/// <summary>
/// Record equality compares Candidates by reference, so separate dictionaries with identical
/// contents make results unequal.
/// </summary>
internal sealed record FastScalarResult(
    string Model,
    string Revision,
    string Architecture,
    string Device,
    int Threads,
    string OffsetEncoding,
    string OcrSha256,
    double LoadMilliseconds,
    double ExtractionMilliseconds,
    Dictionary<string, List<FastScalarCandidate>> Candidates);
