/*
 * Immutable records carry OCR output: engine settings, recognized lines with confidence and
 * polygon outlines, words with integer boxes, alternative lines tagged by source, and an attempt
 * record with integer line indexes.
 */
using System.Collections.Generic;

namespace ZaldaRen.DocumentEngine;

public sealed record EnhancedOcrAttempt(
    string SourceSha256,
    string ReaderIdentity,
    string Outcome,
    OcrEngineInfo Engine,
    IReadOnlyList<int> AddedLineIndexes);

public sealed record OcrEngineInfo(
    string Provider,
    string DetectionModel,
    string RecognitionModel,
    string RuntimeVersion,
    string OcrVersion,
    string Device,
    bool Initialized);

public sealed record OcrPoint(int X, int Y);

public sealed record OcrBox(int X, int Y, int Width, int Height);

public sealed record OcrLine(string Text, double Confidence, IReadOnlyList<OcrPoint> Polygon);

/// <summary>
/// MeasuredBox defaults to null, so callers may omit it while Box is always required.
/// </summary>
public sealed record OcrWord(string Text, double Confidence, int LineIndex, OcrBox Box, OcrBox? MeasuredBox = null);

public sealed record OcrAlternative(string Source, OcrLine Line);
