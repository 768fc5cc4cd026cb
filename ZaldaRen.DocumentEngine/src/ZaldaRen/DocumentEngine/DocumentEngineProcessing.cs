using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One progress event for operators. Design, ReaderWait and Samples are left out of the JSON when
/// they are null.
/// </summary>
public sealed record PipelineActivity(
    string Id,
    string Kind,
    string Status,
    string Label,
    string? Detail = null,
    int PageNumber = 0,
    string? PreviewPath = null,
    IReadOnlyList<string>? Tags = null,
    PageRecognitionEvidence? Evidence = null,
    IReadOnlyList<string>? DiscoveredDocumentTypes = null,
    int StepCompleted = 0,
    int StepTotal = 0,
    int SourcePageNumber = 0,
    int? QuestionsAnswered = null,
    int QuestionsExpected = 0,
    long AnswerMilliseconds = 0,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    SetupDesignSnapshot? Design = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    SetupReaderWaitState? ReaderWait = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    SetupSampleProgress? Samples = null);

/// <summary>
/// Operator-facing evidence for a single page recognition decision.
/// Captures the observable signals the pipeline used to understand a page.
///
/// This is what an operator should see when they ask "why did the engine
/// detect this page as a packing list?" — not speculation, but actual evidence.
/// </summary>
public sealed record PageRecognitionEvidence(
    string PreviewPath,
    int PageNumber,
    int LineCount,
    IReadOnlyList<OcrLine> Lines,
    IReadOnlyList<BarcodeResult> Barcodes,
    int WordCount = 0,
    double DeskewDegrees = 0,
    bool Blank = false)
{
    /// <summary>
    /// Extracts evidence summary from a full PageResult for UI display.
    /// </summary>
    public static PageRecognitionEvidence FromPage(PageResult page)
    {
        // Lines are sampled at an even stride so a long page is covered from top to bottom, not
        // just its first 120 lines. The stride is ceil(count / 120), so 300 lines give a stride of
        // 3 and 100 lines are kept. Take(120) caps the result whatever the stride. Each kept line
        // is cut to 120 characters and each barcode value to 160, and at most 12 barcodes are
        // kept, so the evidence stays small. LineCount and WordCount still report the full page
        // totals.
        return new PageRecognitionEvidence(
            PreviewPath: page.PreviewPath,
            PageNumber: page.Number,
            LineCount: page.Lines.Count,
            Lines: page.Lines
                .Where((_, index) => index % Math.Max(1, (int)Math.Ceiling(page.Lines.Count / 120d)) == 0)
                .Take(120)
                .Select(line => line with { Text = line.Text.Length > 120 ? line.Text[..120] : line.Text })
                .ToArray(),
            Barcodes: page.Barcodes
                .Take(12)
                .Select(barcode => barcode with { Value = barcode.Value.Length > 160 ? barcode.Value[..160] : barcode.Value })
                .ToArray(),
            WordCount: page.Words.Count,
            DeskewDegrees: page.DeskewDegrees,
            Blank: page.Blank);
    }
}
