/*
 * Declares private nested records for DocumentPipeline: an empty partial piece of a
 * field-definition record, a currency result with page, evidence line indexes and confidence, and
 * an indexed OCR line with optional box edges.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentPipeline : IDisposable
{
    private sealed partial record ExplicitInvoiceFieldDefinition
    {
    }

    private sealed record ExplicitCurrencyOutcome(
        string Name,
        string SemanticId,
        string Value,
        string CanonicalValue,
        int PageNumber,
        IReadOnlyList<int> EvidenceLineIndexes,
        double Confidence);

    /// <summary>
    /// The four box edges default to null, so a line can be created from just its index, text and
    /// confidence when it has no position.
    /// </summary>
    private sealed record IndexedOcrLine(
        int Index,
        string Text,
        double Confidence,
        int? Left = null,
        int? Top = null,
        int? Right = null,
        int? Bottom = null);
}
